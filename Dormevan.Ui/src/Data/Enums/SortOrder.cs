/*
 * Sort direction for a table column: Not means no sorting, Asc ascending, Desc descending.
 */
namespace Dormevan.Ui.Data.Enums;

public enum SortOrder
{
    Not,
    Asc,
    Desc
}
