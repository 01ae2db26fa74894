/*
 * Renders the toolbar above the device state table and turns its button clicks into calls on the
 * device view service, followed by a request to the page. Three flags decide which buttons are
 * enabled. They start false and are set only by handlers that OnInitialized subscribes to events
 * of the shared selection state service; each handler reads the matching state property and
 * re-renders. A click either queues devices on IPortDevicesViewService and then invokes
 * PageNeedReloadCallback, saves and reports through a toast and SaveButtonClickedCallback, or
 * navigates to another page. Dispose removes the same three handlers that OnInitialized added.
 */
using Blazored.Toast.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Dormevan.Ui.Data.Exceptions;
using Dormevan.Ui.Data.Interfaces.ViewServices;
using Dormevan.Ui.Shared.InsrumentsPanel;
using Dormevan.Ui.Shared.Search;
using Dormevan.Ui.StateServices;

namespace Dormevan.Ui.Components.OpcStatePageComponents.InstrumentsPanelComponents;

public class DevicesInstrumentsPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Whitespace emitted as markup between neighbouring buttons of one group, so the rendered HTML
    /// keeps a text node between them.
    /// </summary>
    private const string ButtonSpacing = "\r\n                ";
    /// <summary>
    /// Wider whitespace emitted between two button groups.
    /// </summary>
    private const string GroupSpacing = "\r\n\r\n            ";

    [Inject]
    private StateDeviceSelectService StateDeviceSelectService { get; set; } = null!;

    [Inject]
    private IToastService ToastService { get; set; } = null!;

    [Inject]
    private IPortDevicesViewService PortDevicesViewService { get; set; } = null!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;
    
    [Parameter, EditorRequired]
    public EventCallback SaveButtonClickedCallback { get; set; }
    
    [Parameter, EditorRequired]
    public EventCallback AddButtonClickedCallback { get; set; }
    
    [Parameter, EditorRequired]
    public EventCallback PageNeedReloadCallback { get; set; }
    
    /// <summary>
    /// Enables Delete and is copied from the state service in ChangeDeleteButtonState. Like the
    /// other two flags it starts false, so its button renders disabled with a tip until the service
    /// raises its event.
    /// </summary>
    private bool _isDeleteButtonActive;
    /// <summary>
    /// Shared by the three device work buttons: poll, stop and re-read configuration.
    /// </summary>
    private bool _isDeviceWorkButtonsActive;
    /// <summary>
    /// Shared by Save and Cancel, so those two are always enabled or disabled together.
    /// </summary>
    private bool _isSaveReverseButtonActive;

    /// <summary>
    /// Subscribes before the first render, so a state change raised at any point after
    /// initialization reaches the matching handler.
    /// </summary>
    protected override void OnInitialized()
    {
        StateDeviceSelectService.OnDeleteButtonStateValueChange += ChangeDeleteButtonState;
        StateDeviceSelectService.OnChangeDeviceWorkButtonsValueChange += ChangeDeviceWorkButtonsState;
        StateDeviceSelectService.OnSaveReverseButtonStateValueChange += ChangeSaveButtonState;
    }

    /// <summary>
    /// Builds the panel by hand: a button area of column size 9 and a col-3 search area, both
    /// inside InstrumentsPanelContainer. The integer passed to each builder call is a sequence
    /// number the renderer uses to match frames between renders, so each call site keeps its own
    /// fixed number, even inside nested fragments.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<InstrumentsPanelContainer>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(panelBuilder =>
        {
            panelBuilder.OpenComponent<InstrumentButtonsContainer>(2);
            panelBuilder.AddAttribute(3, "ColSize", 9);
            panelBuilder.AddAttribute(4, "Css", "justify-content-start");
            panelBuilder.AddAttribute(5, "ChildContent", (RenderFragment)(buttonsBuilder =>
            {
                // Only users in the Administrator or DeviceModerator role get the three editing
                // groups below. Other users see nothing from this AuthorizeView, because no
                // NotAuthorized content is set.
                buttonsBuilder.OpenComponent<AuthorizeView>(6);
                buttonsBuilder.AddAttribute(7, "Roles", "Administrator, DeviceModerator");
                // The authentication state passed to the fragment is ignored; the role check is
                // the only condition.
                buttonsBuilder.AddAttribute(8, "ChildContent", (RenderFragment<AuthenticationState>)(_ => moderatorBuilder =>
                {
                    moderatorBuilder.OpenComponent<InstrumentsGroupContainer>(9);
                    moderatorBuilder.AddAttribute(10, "ChildContent", (RenderFragment)(groupBuilder =>
                    {
                        groupBuilder.OpenComponent<InstrumentButton>(11);
                        groupBuilder.AddAttribute(12, "ButtonClickedCallback", EventCallback.Factory.Create(this, SaveDevices));
                        groupBuilder.AddAttribute(13, "Text", "Сохранить");
                        groupBuilder.AddAttribute(14, "Image", "bi-save2");
                        groupBuilder.AddAttribute(15, "ImageColor", "text-primary");
                        // Enabled state and tip are inverse: while _isSaveReverseButtonActive is
                        // false, the button is disabled and ButtonDisabledTipText is shown.
                        groupBuilder.AddAttribute(16, "IsButtonEnabled", _isSaveReverseButtonActive);
                        groupBuilder.AddAttribute(17, "IsTipShowed", !_isSaveReverseButtonActive);
                        groupBuilder.AddAttribute(18, "ButtonDisabledTipText", "Нет устройств для сохранения");
                        groupBuilder.CloseComponent();
                        groupBuilder.AddMarkupContent(19, ButtonSpacing);

                        groupBuilder.OpenComponent<InstrumentButton>(20);
                        groupBuilder.AddAttribute(21, "ButtonClickedCallback", EventCallback.Factory.Create(this, ReverseDevices));
                        groupBuilder.AddAttribute(22, "Text", "Отменить");
                        groupBuilder.AddAttribute(23, "Image", "bi-arrow-counterclockwise");
                        groupBuilder.AddAttribute(24, "ImageColor", "text-primary");
                        groupBuilder.AddAttribute(25, "IsButtonEnabled", _isSaveReverseButtonActive);
                        groupBuilder.AddAttribute(26, "IsTipShowed", !_isSaveReverseButtonActive);
                        groupBuilder.AddAttribute(27, "ButtonDisabledTipText", "Нет устройств для отмены");
                        groupBuilder.CloseComponent();
                    }));
                    moderatorBuilder.CloseComponent();
                    moderatorBuilder.AddMarkupContent(28, GroupSpacing);

                    moderatorBuilder.OpenComponent<InstrumentsGroupContainer>(29);
                    moderatorBuilder.AddAttribute(30, "ChildContent", (RenderFragment)(groupBuilder =>
                    {
                        groupBuilder.OpenComponent<InstrumentButton>(31);
                        // Add forwards straight to the parent's AddButtonClickedCallback and is
                        // always enabled, so it sets no tip.
                        groupBuilder.AddAttribute(32, "ButtonClickedCallback", EventCallback.Factory.Create(this, AddButtonClickedCallback));
                        groupBuilder.AddAttribute(33, "Text", "Добавить");
                        groupBuilder.AddAttribute(34, "Image", "bi-plus-lg");
                        groupBuilder.AddAttribute(35, "ImageColor", "text-success");
                        groupBuilder.AddAttribute(36, "IsButtonEnabled", true);
                        groupBuilder.CloseComponent();
                        groupBuilder.AddMarkupContent(37, ButtonSpacing);

                        groupBuilder.OpenComponent<InstrumentButton>(38);
                        groupBuilder.AddAttribute(39, "ButtonClickedCallback", EventCallback.Factory.Create(this, AddDeleteDevices));
                        groupBuilder.AddAttribute(40, "Text", "Удалить");
                        groupBuilder.AddAttribute(41, "Image", "bi-x-lg");
                        groupBuilder.AddAttribute(42, "ImageColor", "text-danger");
                        // Delete has its own flag, independent of the save and work flags.
                        groupBuilder.AddAttribute(43, "IsButtonEnabled", _isDeleteButtonActive);
                        groupBuilder.AddAttribute(44, "IsTipShowed", !_isDeleteButtonActive);
                        groupBuilder.AddAttribute(45, "ButtonDisabledTipText", "Нет устройств для удаления");
                        groupBuilder.CloseComponent();
                    }));
                    moderatorBuilder.CloseComponent();
                    moderatorBuilder.AddMarkupContent(46, GroupSpacing);

                    moderatorBuilder.OpenComponent<InstrumentsGroupContainer>(47);
                    moderatorBuilder.AddAttribute(48, "ChildContent", (RenderFragment)(groupBuilder =>
                    {
                        groupBuilder.OpenComponent<InstrumentButton>(49);
                        groupBuilder.AddAttribute(50, "ButtonClickedCallback", EventCallback.Factory.Create(this, AddEnabledDevices));
                        groupBuilder.AddAttribute(51, "Text", "Опрашивать");
                        groupBuilder.AddAttribute(52, "Image", "bi-lightning-fill");
                        groupBuilder.AddAttribute(53, "ImageColor", "text-warning");
                        // Poll, stop and re-read all read _isDeviceWorkButtonsActive, so they
                        // change together.
                        groupBuilder.AddAttribute(54, "IsButtonEnabled", _isDeviceWorkButtonsActive);
                        groupBuilder.AddAttribute(55, "IsTipShowed", !_isDeviceWorkButtonsActive);
                        groupBuilder.AddAttribute(56, "ButtonDisabledTipText", "Нет устройств для опрашивания");
                        groupBuilder.CloseComponent();
                        groupBuilder.AddMarkupContent(57, ButtonSpacing);

                        groupBuilder.OpenComponent<InstrumentButton>(58);
                        groupBuilder.AddAttribute(59, "ButtonClickedCallback", EventCallback.Factory.Create(this, AddStopDevices));
                        groupBuilder.AddAttribute(60, "Text", "Остановить");
                        groupBuilder.AddAttribute(61, "Image", "bi-stop-circle-fill");
                        groupBuilder.AddAttribute(62, "ImageColor", "text-danger");
                        groupBuilder.AddAttribute(63, "IsButtonEnabled", _isDeviceWorkButtonsActive);
                        groupBuilder.AddAttribute(64, "IsTipShowed", !_isDeviceWorkButtonsActive);
                        groupBuilder.AddAttribute(65, "ButtonDisabledTipText", "Нет устройств для остановки");
                        groupBuilder.CloseComponent();
                        groupBuilder.AddMarkupContent(66, ButtonSpacing);

                        groupBuilder.OpenComponent<InstrumentButton>(67);
                        groupBuilder.AddAttribute(68, "ButtonClickedCallback", EventCallback.Factory.Create(this, AddReReadDevices));
                        groupBuilder.AddAttribute(69, "Text", "Перечитать конфигурацию");
                        groupBuilder.AddAttribute(70, "Image", "bi-arrow-90deg-left");
                        // Unlike the other buttons, this one is given no ImageColor.
                        groupBuilder.AddAttribute(71, "IsButtonEnabled", _isDeviceWorkButtonsActive);
                        groupBuilder.AddAttribute(72, "IsTipShowed", !_isDeviceWorkButtonsActive);
                        groupBuilder.AddAttribute(73, "ButtonDisabledTipText", "Нет устройств для перечитывания");
                        groupBuilder.CloseComponent();
                    }));
                    moderatorBuilder.CloseComponent();
                }));
                buttonsBuilder.CloseComponent();
                buttonsBuilder.AddMarkupContent(74, "\r\n\r\n\r\n        ");

                // The navigation group sits outside the moderator AuthorizeView. The modem manager
                // button is therefore shown to every user, while Settings inside the inner
                // AuthorizeView is limited to Administrator.
                buttonsBuilder.OpenComponent<InstrumentsGroupContainer>(75);
                buttonsBuilder.AddAttribute(76, "ChildContent", (RenderFragment)(groupBuilder =>
                {
                    groupBuilder.OpenComponent<AuthorizeView>(77);
                    groupBuilder.AddAttribute(78, "Roles", "Administrator");
                    groupBuilder.AddAttribute(79, "ChildContent", (RenderFragment<AuthenticationState>)(_ => adminBuilder =>
                    {
                        adminBuilder.OpenComponent<InstrumentButton>(80);
                        // Navigates directly without touching any service state.
                        adminBuilder.AddAttribute(81, "ButtonClickedCallback", EventCallback.Factory.Create(this, () => NavigationManager.NavigateTo("/settings")));
                        adminBuilder.AddAttribute(82, "Text", "Настройки...");
                        adminBuilder.AddAttribute(83, "Image", "bi-gear");
                        adminBuilder.AddAttribute(84, "ImageColor", "text-primary");
                        adminBuilder.AddAttribute(85, "IsButtonEnabled", true);
                        adminBuilder.CloseComponent();
                    }));
                    groupBuilder.CloseComponent();
                    groupBuilder.AddMarkupContent(86, GroupSpacing);

                    groupBuilder.OpenComponent<InstrumentButton>(87);
                    groupBuilder.AddAttribute(88, "ButtonClickedCallback", EventCallback.Factory.Create(this, () => NavigationManager.NavigateTo("/modem_manager")));
                    groupBuilder.AddAttribute(89, "Text", "Менеджер модемов");
                    groupBuilder.AddAttribute(90, "Image", "bi-modem");
                    groupBuilder.AddAttribute(91, "ImageColor", "text-primary");
                    groupBuilder.AddAttribute(92, "IsButtonEnabled", true);
                    groupBuilder.CloseComponent();
                }));
                buttonsBuilder.CloseComponent();
            }));
            panelBuilder.CloseComponent();
            panelBuilder.AddMarkupContent(93, "\r\n\r\n    ");

            // SearchContainer takes its column size as a class string, whereas the buttons
            // container above takes a number.
            panelBuilder.OpenComponent<SearchContainer>(94);
            panelBuilder.AddAttribute(95, "ColSize", "col-3");
            panelBuilder.AddAttribute(96, "ChildContent", (RenderFragment)(searchBuilder =>
            {
                searchBuilder.OpenComponent<SearchFilter>(97);
                searchBuilder.CloseComponent();
            }));
            panelBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }
    
    /// <summary>
    /// Each queueing handler keeps the same order: it first updates the view service synchronously,
    /// then awaits PageNeedReloadCallback so the parent can re-render with the changed lists.
    /// </summary>
    private async Task AddEnabledDevices()
    {
        PortDevicesViewService.AddEnabledDevices();
        await PageNeedReloadCallback.InvokeAsync();
    }
    
    /// <summary>
    /// Calls AddDeletedDevices, then requests the reload as AddEnabledDevices does.
    /// </summary>
    private async Task AddDeleteDevices()
    {
        PortDevicesViewService.AddDeletedDevices();
        await PageNeedReloadCallback.InvokeAsync();
    }

    private async Task AddStopDevices()
    {
        PortDevicesViewService.AddStopDevices();
        await PageNeedReloadCallback.InvokeAsync();
    }

    private async Task AddReReadDevices()
    {
        PortDevicesViewService.AddReReadDevices();
        await PageNeedReloadCallback.InvokeAsync();
    }

    /// <summary>
    /// Shows the success toast and invokes SaveButtonClickedCallback only if SaveDevices returns
    /// without throwing. A DevicesNotSavedException becomes an error toast and the callback is
    /// skipped; any other exception leaves this method uncaught.
    /// </summary>
    private async Task SaveDevices()
    {
        try
        {
            PortDevicesViewService.SaveDevices();
            ToastService.ShowSuccess("Устройства сохранены");
            await SaveButtonClickedCallback.InvokeAsync();
        }
        catch (DevicesNotSavedException)
        {
            ToastService.ShowError("Произошла ошибка при сохранении устройств на сервер. \nПопробуйте позднее");
        }
    }

    
    /// <summary>
    /// Cancel calls ClearAllDevices on the view service, then makes the same reload request as the
    /// queueing handlers.
    /// </summary>
    private async Task ReverseDevices()
    {
        PortDevicesViewService.ClearAllDevices();
        await PageNeedReloadCallback.InvokeAsync();
    }

    /// <summary>
    /// Each of the three handlers copies one property from StateDeviceSelectService into its field
    /// and calls StateHasChanged. A change raised from outside the component's own UI events does
    /// not trigger a render by itself.
    /// </summary>
    private void ChangeDeleteButtonState()
    {
        _isDeleteButtonActive = StateDeviceSelectService.DeleteButtonState;
        StateHasChanged();
    }
    
    private void ChangeDeviceWorkButtonsState()
    {
        _isDeviceWorkButtonsActive = StateDeviceSelectService.DeviceWorkButtonsState;
        StateHasChanged();
    }
    
    private void ChangeSaveButtonState()
    {
        _isSaveReverseButtonActive = StateDeviceSelectService.SaveReverseButtonsState;
        StateHasChanged();
    }

    /// <summary>
    /// Without this, the service's events would keep delegates pointing at this component and would
    /// call StateHasChanged on it after it has been removed.
    /// </summary>
    public void Dispose()
    {
        StateDeviceSelectService.OnDeleteButtonStateValueChange -= ChangeDeleteButtonState;
        StateDeviceSelectService.OnChangeDeviceWorkButtonsValueChange -= ChangeDeviceWorkButtonsState;
        StateDeviceSelectService.OnSaveReverseButtonStateValueChange -= ChangeSaveButtonState;
    }
}
