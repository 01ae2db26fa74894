/*
 * Immutable event payload pairing a device sort strategy with the sort order to apply.
 */
using Dormevan.Ui.Data.Enums;
using Dormevan.Ui.Services.SortDevicesService;

namespace Dormevan.Ui.Data.EventsArgs
{
    public record SortTableEventCallbackArgs(ISortDevicesServiceStrategy SortDevicesServiceStrategy, SortOrder SortOrder);
}
