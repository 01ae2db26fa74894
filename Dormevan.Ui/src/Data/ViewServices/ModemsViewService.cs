/*
 * Keeps the modems that the page has selected and deletes them through IModemsService.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dormevan.Ui.Services.Interfaces;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Data.ViewServices;

public class ModemsViewService
{
    private readonly IModemsService _modemsService;
    
    public List<PageModemViewModel> SelectedModems { get; private set; } = new();

    public ModemsViewService(IModemsService modemsService)
    {
        _modemsService = modemsService;
    }

    /// <summary>
    /// Works as a toggle. A modem that CompareModemWithModelsById reports as already present is
    /// removed by matching Id; any other modem is appended.
    /// </summary>
    public void AddSelectedModem(PageModemViewModel modem)
    {
        if (modem.CompareModemWithModelsById(SelectedModems))
        {
            var remModem = SelectedModems.FirstOrDefault(selModem => selModem.Id == modem.Id);
             
            if (remModem == null)
            {
                return;
            } 
            
            SelectedModems.Remove(remModem);

            return;
        }
        
        SelectedModems.Add(modem);
    }
    
    public bool IsModemSelected(PageModemViewModel modem) => modem.CompareModemWithModelsById(SelectedModems);

    /// <summary>
    /// Each selected Id is passed to RemoveModem on a thread-pool task. SelectedModems itself is
    /// not changed here.
    /// </summary>
    public async Task RemoveModems()
    {
        await Task.Run(() =>
        {
            if (!SelectedModems.Any())
            {
                return;
            }

            SelectedModems.ForEach(modem => _modemsService.RemoveModem(modem.Id));
        });
    }
}
