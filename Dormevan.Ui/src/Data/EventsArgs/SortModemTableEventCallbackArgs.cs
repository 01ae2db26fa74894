/*
 * Immutable event payload pairing a modem sort strategy with a sort order.
 */
using Dormevan.Ui.Data.Enums;
using Dormevan.Ui.Services.SortModemsService;

namespace Dormevan.Ui.Data.EventsArgs;

public record SortModemTableEventCallbackArgs(ISortModemsServiceStrategy SortModemsStrategy, SortOrder SortOrder);
