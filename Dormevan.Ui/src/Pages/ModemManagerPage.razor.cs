/*
 * Shows a modem manager page with a toolbar, a table of modems and an add/edit modal, and
 * refreshes the list on a periodic timer. On initialization it reads the refresh interval from
 * settings, subscribes to sort changes and loads the list once. After that the timer calls
 * GetModems, which repeats the last active sort or fetches unsorted data. Opening the modal stops
 * the timer and closing it restarts it, so the list does not refresh while a modem is being
 * edited. Dispose stops the timer and removes the sort subscription.
 */
using Blazored.Toast.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Dormevan.Ui.Components.ModemManagerComponents;
using Dormevan.Ui.Components.ModemManagerComponents.ChangeModemComponents;
using Dormevan.Ui.Components.ModemManagerComponents.ModemManagerTableComponents;
using Dormevan.Ui.Data;
using Dormevan.Ui.Data.Configuration;
using Dormevan.Ui.Data.EventsArgs;
using Dormevan.Ui.Extensions.MapExtensions;
using Dormevan.Ui.Services.Interfaces;
using Dormevan.Ui.Shared;
using Dormevan.Ui.StateServices;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Pages;

[Route("/modem_manager")]
public class ModemManagerPage : ComponentBase, IDisposable
{
    [Inject]
    private IToastService ToastService { get; set; } = null!;

    [Inject]
    private SettingsManager SettingsManager { get; set; } = null!;

    [Inject]
    private StateModemsSortService StateModemsSortService { get; set; } = null!;

    [Inject]
    private IModemsService ModemsService { get; set; } = null!;

    private int _timerTime;
    /// <summary>
    /// _isSorting and _currentSortAttributes together let timer refreshes keep the sort the user
    /// last chose.
    /// </summary>
    private bool _isSorting;
    private bool _showChangeModal;
    private bool _isModemUpdatedInEditForm;
    private Dormevan.Ui.Data.EventsArgs.SortModemTableEventCallbackArgs _currentSortAttributes;
    private UpdateTimer _updateTimer;

    private EditedModem EditedModem { get; set; } = new();

    private List<PageModemViewModel> ModemsInfos { get; set; } = new();

    private bool ShowChangeModal
    {
        get
        {
            return _showChangeModal;
        }
        // Setting true stops the timer, but setting false does not restart it; the close callback
        // does that through RunModemTimerIfEditorClosed.
        set
        {
            if (value)
                _updateTimer.StopTimer();

            _showChangeModal = value;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers must stay unique and fixed for each position, because Blazor's diff
        // matches render frames by them.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
        {
            titleBuilder.AddMarkupContent(2, "Менеджер модемов");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenComponent<BreadCrumbs>(4);
        builder.AddAttribute(5, "CurrentPageName", "Менеджер модемов");
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\r\n\r\n");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "mt-4 d-flex flex-column");

        builder.OpenComponent<ModemInstrumentsPanel>(9);
        builder.AddAttribute(10, "ModemsRemovedCallback", EventCallback.Factory.Create(this, GetModems));
        // Adding leaves EditedModem blank and _isModemUpdatedInEditForm false, so ChangeModem
        // opens in add mode.
        builder.AddAttribute(11, "AddButtonClickedCallback", EventCallback.Factory.Create(this, () =>
        {
            ShowChangeModal = true;
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(12, "\r\n\r\n    ");

        builder.OpenComponent<ModemsTable>(13);
        // Editing copies the clicked row into EditedModem and sets the update flag, so the form
        // updates that modem instead of adding a new one.
        builder.AddAttribute(14, "OpenEditModemFormCallback", EventCallback.Factory.Create<PageModemViewModel>(this, modem =>
        {
            EditedModem = ModemsMapExtensions.MapPageModemToEditedModem(modem);
            ShowChangeModal = true;
            _isModemUpdatedInEditForm = true;
        }));
        builder.AddAttribute(15, "ModemsInfos", (IEnumerable<PageModemViewModel>)ModemsInfos);
        builder.CloseComponent();

        builder.CloseElement();

        if (ShowChangeModal)
        {
            builder.OpenComponent<ChangeModem>(16);
            builder.AddAttribute(17, "ChangedModem", EditedModem);
            builder.AddAttribute(18, "IsUpdateModemForm", _isModemUpdatedInEditForm);
            builder.AddAttribute(19, "AddWindowCloseCallback", EventCallback.Factory.Create(this, async () =>
            {
                // Resetting the model and flag here means the next Add opens an empty form.
                ShowChangeModal = false;
                EditedModem = new EditedModem();
                _isModemUpdatedInEditForm = false;
                await RunModemTimerIfEditorClosed();
            }));
            builder.CloseComponent();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Depends on SetTimerTime having run already; Blazor calls OnInitialized before
        // OnInitializedAsync, so _timerTime holds the configured interval here.
        _updateTimer = new UpdateTimer(_timerTime);
        await _updateTimer.RunTimerAsync(GetModems);
    }

    protected override void OnInitialized()
    {
        SetTimerTime();
        StateModemsSortService.OnModemsDataSortChange += GetSortModems;
        // First load of the list, started without awaiting.
        InvokeAsync(GetModems);
    }

    private async Task GetModems()
    {
        await InvokeAsync(() =>
        {
            // For example, after the user picks a descending sort, each timer tick requests the
            // sorted list again; after SortOrder.Not, _isSorting is false and the unsorted list is
            // used.
            if (_isSorting && _currentSortAttributes != null)
            {
                GetSortModems(_currentSortAttributes);
                return;
            }

            GetWithoutSortingModems();
        });
    }

    private void GetSortModems(SortModemTableEventCallbackArgs args)
    {
        var modems = ModemsService.GetSortedPageModems(args.SortModemsStrategy, args.SortOrder);

        // The args are stored before the null check, so a failed fetch still changes which sort
        // later refreshes use.
        _currentSortAttributes = args;
        _isSorting = args.SortOrder != Data.Enums.SortOrder.Not;

        // On null the error toast is shown and the previous ModemsInfos stays on screen.
        if (modems == null)
        {
            ToastService.ShowError("Ошибка при получении модемов с сервера.");
            return;
        }

        ModemsInfos = modems.ToList();

        StateHasChanged();
    }

    private void GetWithoutSortingModems()
    {
        var modems = ModemsService.GetPageModems();

        if (modems == null)
        {
            ToastService.ShowError("Ошибка при получении модемов с сервера.");
            return;
        }

        ModemsInfos = modems.ToList();

        StateHasChanged();
    }

    private void SetTimerTime()
    {
        _timerTime = SettingsManager.GetApplicationSettings().UpdateDataInterval;
    }

    private async Task RunModemTimerIfEditorClosed()
    {
        // Checks the backing field so the timer resumes only when the modal is actually closed.
        if (!_showChangeModal) await _updateTimer.RunTimerAsync(GetModems);
    }

    public void Dispose()
    {
        _updateTimer.StopTimer();
        // Unsubscribing stops the sort service from calling GetSortModems on a disposed page.
        StateModemsSortService.OnModemsDataSortChange -= GetSortModems;
    }
}
