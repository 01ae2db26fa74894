using Blazored.Toast.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Components.OpcStatePageComponents;
using Dormevan.Ui.Components.OpcStatePageComponents.ChangeDeviceComponents;
using Dormevan.Ui.Components.OpcStatePageComponents.InstrumentsPanelComponents;
using Dormevan.Ui.Components.OpcStatePageComponents.StateTableComponents;
using Dormevan.Ui.Data;
using Dormevan.Ui.Data.Configuration;
using Dormevan.Ui.Data.EventsArgs;
using Dormevan.Ui.Data.Interfaces.ViewServices;
using Dormevan.Ui.Services.Interfaces;
using Dormevan.Ui.Shared;
using Dormevan.Ui.StateServices;
using Dormevan.Ui.ViewModels.OpcStateViewModels;

namespace Dormevan.Ui.Pages;

/// <summary>
/// <inheritdoc cref="ComponentBase"/>
/// <para>Страница для конфигурации com-портов</para>
/// </summary>
[Authorize]
[Route("/")]
public partial class ViewsOfPorts : IDisposable
{
    /// <summary>
    /// Изменчивый список информации о com-портах
    /// </summary>
    private List<TableDeviceViewModel>? _portDevices;

    /// <summary>
    /// Редактируемое устройство
    /// </summary>
    private ILPortDevice EditedDevice { get; set; } = new ModelDevice(string.Empty, string.Empty);

    /// <summary>
    /// Параметры отображения устройств
    /// </summary>
    private DevicesParameters _devicesParameters = new();

    /// <summary>
    /// Мета-данные устройств
    /// </summary>
    private DevicesMetaData? MetaData { get; set; }

    /// <summary>
    /// Таблица устройств
    /// </summary>
    private DevicesTable _devicesTable = new();

    /// <summary>
    /// Получение списка com-портов с обновлением визуализации
    /// </summary>
    private List<TableDeviceViewModel>? PortDevices
    {
        set
        {
            // Null is ignored, so PortDevices stays null only until the first successful load;
            // after that the not-found message is never shown again.
            if (value is null) return;
            // The stored list is what the view service returns, not the list passed in.
            _portDevices = PortDevicesViewService.ChangeIncomingDeviceViewToUpdate(value);
        }

        get => _portDevices;
    }

    /// <summary>
    /// Статистика устройств
    /// </summary>
    private DevicesStatisticViewModel DevicesStatistic { get; set; }

    /// <summary>
    /// В зависимости от состояния этого поля отображается модальное окно добавления прибора
    /// </summary>
    private bool _showAddModal;

    /// <summary>
    /// В зависимости от состояния этого поля отображается модальное окно редактирования прибора
    /// </summary>
    private bool _showEditModal;

    /// <summary>
    /// Является ли редактируемое устройство уже существующим
    /// </summary>
    private bool _isEditedDeviceExist;

    /// <summary>
    /// Обработчик изменения поисковой строки
    /// </summary>
    private Action? _searchTextChangedHandler;

    /// <summary>
    /// Обработчик изменения состояния загрузки данных
    /// </summary>
    private Action? _dataLoadingChangedHandler;

    /// <summary>
    /// Загружаются ли данные устройств в данный момент
    /// </summary>
    private bool IsLoading { get; set; }

    /// <summary>
    /// Отображается ли модальное окно добавления устройства
    /// </summary>
    private bool ShowAddModal
    {
        get => _showAddModal;
        set
        {
            // Opening a dialog stops the periodic refresh so the table does not reload under an
            // open add or edit form; setting false does not restart it,
            // RunDeviceTimerIfDeviceEditorClosed does that.
            if (value) _updateTimer.StopTimer();
            _showAddModal = value;
        }
    }

    /// <summary>
    /// Отображается ли модальное окно редактирования устройства
    /// </summary>
    private bool ShowEditModal
    {
        get => _showEditModal;
        set
        {
            // Same rule as ShowAddModal: opening stops the refresh, and closing leaves the restart
            // to RunDeviceTimerIfDeviceEditorClosed.
            if (value) _updateTimer.StopTimer();
            _showEditModal = value;
        }
    }

    /// <summary>
    /// Injected properties are set before OnInitialized runs, so both init hooks can use them.
    /// </summary>
    [Inject] private SettingsManager SettingsManager { get; set; }
    [Inject] private IToastService ToastService { get; set; }
    [Inject] private IPortDevicesViewService PortDevicesViewService { get; set; }
    [Inject] private StateDataSortingService StateDataSortingService { get; set; }
    [Inject] private StateDataLoadingService StateDataLoadingService { get; set; }
    [Inject] private StateSearchFilterService StateSearchFilterService { get; set; }
    [Inject] private IDevicesStatisticService DevicesStatisticService { get; set; }
    [Inject] private IPortDevicesService PortDevicesService { get; set; }

    /// <summary>
    /// Выполнить при инициализации страницы
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // The interval must be read before the timer is built, because UpdateTimer takes it in its
        // constructor; the first timer run then loads the devices.
        SetTimerTime();
        _updateTimer = new UpdateTimer(_timerTime);
        await _updateTimer.RunTimerAsync(GetDevices);
    }

    /// <summary>
    /// <para>Сразу после инициализации страницы</para>
    /// <para>Подписаться на события лоадера данных [загружается ли таблица устройств], данных сортировки и поисковой строки</para>
    /// <para>После чего изначально загрузить данные устройств и статистику об открытых портах</para>
    /// </summary>
    protected override void OnInitialized()
    {
        // Search changes come from a shared service, off the render context, so the work is
        // marshalled through InvokeAsync; the filter text is stored in the parameters so timer
        // refreshes keep it.
        _searchTextChangedHandler = async () =>
        {
            await InvokeAsync(async () =>
            {
                _devicesParameters.Filter = StateSearchFilterService.SearchText;
                // A new filter changes the result set, so the view returns to page one. The timer
                // then reloads with the new filter.
                SetPageToFirst();
                //Выполнить запрос на сервер с параметрами как у таймера. Выполнить запрос ожидая выполнение, по этому делегата выполняет таймер.
                await _updateTimer.RunTimerAsync(GetDevices).ConfigureAwait(false);
            });
        };
        // The handler is kept in a field so Dispose can remove the same instance.
        StateSearchFilterService.OnSearchTextValueStateChange += _searchTextChangedHandler;
        _dataLoadingChangedHandler = async () =>
        {
            // The loading flag is copied on the render context because the service may raise its
            // event from another thread.
            await InvokeAsync(() => { IsLoading = StateDataLoadingService.IsDataLoading; });
        };
        StateDataLoadingService.OnDataLoadingStateChange += _dataLoadingChangedHandler;
        // A method group needs no stored field. Delegates for the same method and target compare
        // equal, so removal in Dispose still matches.
        StateDataSortingService.OnDataSortChange += GetSortDevices;

        //Получить устройства с базы данных
        //Провести обновление данных внутри таблицы
        InvokeAsync(GetDevices);

        //Получение статистики об устройствах
        GetDevicesStatistic();
    }

    /// <summary>
    /// Получение отсортированных устройств в соответствии с аргументами сортировки
    /// </summary>
    /// <param name="args">Аргументы сортировки</param>
    private void GetSortDevices(SortTableEventCallbackArgs args)
    {
        // The sorted query carries the same page number, page size and filter as the plain one, so
        // sorting respects paging and search.
        var deviceViewModels =
            PortDevicesService.GetSortedPageDevices(_devicesParameters, args.SortDevicesServiceStrategy,
                args.SortOrder);

        _currentSortAttributes = args;
        // Remember the sort even when the request fails, so the next timer tick retries with the
        // same order.
        _isSorting = args.SortOrder is not Data.Enums.SortOrder.Not;
        // On a null result the current rows and metadata are kept and only an error toast is
        // shown.
        if (deviceViewModels is null)
        {
            ToastService.ShowError("Ошибка при получении устройств с сервера.");
            return;
        }

        // A null row list becomes an empty table, not a null one, so the page shows an empty table
        // instead of the not-found message.
        PortDevices = new List<TableDeviceViewModel>(deviceViewModels.TableDevicesViewModels ?? Array.Empty<TableDeviceViewModel>());
        // Metadata is replaced only together with the rows, so paging stays consistent with the
        // table.
        MetaData = deviceViewModels.MetaData;

        GetDevicesStatistic();
        StateHasChanged();
    }

    /// <summary>
    /// <para>Отсортированы ли устройства</para>
    /// </summary>
    private bool _isSorting;

    /// <summary>
    /// Текущие аргументы сортировки
    /// </summary>
    private SortTableEventCallbackArgs? _currentSortAttributes;

    /// <summary>
    /// Продолжительность таймера
    /// </summary>
    private int _timerTime;

    /// <summary>
    /// Таймер выполняющий обновление устройств
    /// </summary>
    private UpdateTimer? _updateTimer;

    /// <summary>
    /// Изменить количество устройств, возвращаемых с сервера
    /// </summary>
    /// <param name="newCount">Новое значение доступных устройств для просмотра для страницы</param>
    private async Task ChangeRowsCount(int newCount)
    {
        // The new size applies to both the plain and the sorted query.
        _devicesParameters.PageSize = newCount;
        // A new page size can leave the current page number past the last page, so the next query
        // starts from page one.
        SetPageToFirst();
        await GetDevices();
    }
    
    /// <summary>
    /// Изменить текущую страницу
    /// </summary>
    /// <param name="nextPage">Новое значение страницы</param>
    private async Task ChangePage(int nextPage)
    {
        // Page size, filter and sort are kept. Only the page number changes.
        _devicesParameters.PageNumber = nextPage;
        await GetDevices();
    }
    
    /// <summary>
    /// Установить необходимость просмотра первой страницы при следующем запросе
    /// </summary>
    private void SetPageToFirst()
    {
        // Pages are numbered from 1.
        _devicesParameters.PageNumber = 1;
    }

    /// <summary>
    /// Получить список com-порт
    /// </summary>
    private async Task GetDevices()
    {
        // Called from the timer, paging, search and startup. InvokeAsync puts the fetch on the
        // render context in each case.
        await InvokeAsync(() =>
        {
            // Once a sort order is chosen, every refresh, page change and search repeats the last
            // sort request; with NoSort or no stored arguments the plain page query is used.
            if (_isSorting && _currentSortAttributes is not null)
                GetSortDevices(_currentSortAttributes);
            else
                GetWithoutSortingDevices();

            // The loading flag is cleared after every fetch, even a failed one, so the spinner is
            // not left on screen.
            StateDataLoadingService.SetValue(false);
        });
    }

    /// <summary>
    /// Получить без сортированные устройства
    /// </summary>
    private void GetWithoutSortingDevices()
    {
        var deviceViewModels = PortDevicesService.GetPageDevices(_devicesParameters);

        if (deviceViewModels is null)
        {
            ToastService.ShowError("Ошибка при получении устройств с сервера.");
            return;
        }

        // Same empty-table rule as the sorted path.
        PortDevices = new List<TableDeviceViewModel>(deviceViewModels.TableDevicesViewModels ?? Array.Empty<TableDeviceViewModel>());
        MetaData = deviceViewModels.MetaData;

        GetDevicesStatistic();

        StateHasChanged();
    }

    /// <summary>
    /// Получить статистику по устройствам
    /// </summary>
    private void GetDevicesStatistic()
    {
        // Statistics are reloaded after every device fetch and after saving, so they follow the
        // table.
        DevicesStatistic = DevicesStatisticService.GetDevicesStatistic();
    }

    /// <summary>
    /// Запустить обновление устройств, если окна добавления и редактирования закрыты
    /// </summary>
    private async Task RunDeviceTimerIfDeviceEditorClosed()
    {
        // The timer restarts only when both dialogs are closed, so closing one while the other is
        // still open keeps the refresh stopped.
        if (_showAddModal || _showEditModal) return;
        // Restarts with the interval read at initialization.
        await _updateTimer.RunTimerAsync(GetDevices);
    }

    /// <summary>
    /// Установить время обновлений таймера
    /// </summary>
    private void SetTimerTime()
    {
        // Read once per page instance. A new interval applies only when the page is opened again.
        _timerTime = SettingsManager.GetApplicationSettings().UpdateDataInterval;
    }

    /// <summary>
    /// Очистить память
    /// </summary>
    public void Dispose()
    {
        // Stop the timer and remove every handler added in OnInitialized; the services may outlive
        // this page and would otherwise call back into a disposed component.
        _updateTimer.StopTimer();
        // The stored delegates are removed, because an unsubscription only works with the same
        // delegate instance that was added.
        StateSearchFilterService.OnSearchTextValueStateChange -= _searchTextChangedHandler;
        StateDataLoadingService.OnDataLoadingStateChange -= _dataLoadingChangedHandler;
        // Removal by method group matches the subscription made in OnInitialized.
        StateDataSortingService.OnDataSortChange -= GetSortDevices;
    }
}
