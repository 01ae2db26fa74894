namespace Dormevan.Ui.StateServices;

/// <summary>
/// Состояние панели инструментов таблицы устройств (внедряется в DevicesTable).
/// </summary>
public class StateInstrumentPanelService
{
}
