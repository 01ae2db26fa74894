/*
 * Saves a modem entered in a form. In update mode the edited model goes straight to the modems
 * service; otherwise it is first mapped to a server modem and then added. After either call a
 * success toast is shown and the parent's close callback is invoked. An InvalidOperationException
 * or ArgumentNullException raised during the save becomes an error toast instead.
 */
using System.Collections.Generic;
using Blazored.Toast.Services;
using Microsoft.AspNetCore.Components;
using Dormevan.Ui.Extensions.MapExtensions;
using Dormevan.Ui.Services.Interfaces;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Components.ModemManagerComponents.ChangeModemComponents;

public partial class ChangeModem
{
    private readonly IEnumerable<ModemKind> _ModemKindItems = new List<ModemKind>
    {
        ModemKind.Опрос, ModemKind.Прием, ModemKind.Универсальный
    };

    [Inject] private IToastService ToastService { get; set; }

    [Inject] private IModemsService ModemsService { get; set; }

    [Parameter] public bool IsUpdateModemForm { get; set; }

    /// <summary>
    /// Defaults to a new model so the form has an object to bind when the parent passes none.
    /// </summary>
    [Parameter] public EditedModem ChangedModem { get; set; } = new();

    [Parameter] [EditorRequired] public EventCallback AddWindowCloseCallback { get; set; }

    protected override void OnInitialized()
    {
        Console.WriteLine();
    }

    private async Task SaveModem()
    {
        try
        {
            // Exceptions thrown inside the delegate come back through the awaited task, which is
            // how they reach the catch blocks below.
            await InvokeAsync(() =>
            {
                if (IsUpdateModemForm)
                {
                    ModemsService.UpdateModem(ChangedModem);
                }
                else
                {
                    var modemInfo = ChangedModem.MapAddedModemToServerModem();
                    ModemsService.AddModem(modemInfo);
                }

                ToastService.ShowSuccess("Модем добавлен");
                AddWindowCloseCallback.InvokeAsync();
            });
        }
        catch (InvalidOperationException)
        {
            ToastService.ShowError("Произошла ошибка при добавлении модема на сервер. Попробуте позднее");
        }
        catch (ArgumentNullException)
        {
            ToastService.ShowError("Произошла ошибка при добавлении модема на сервер. Попробуте позднее");
        }
    }
}
