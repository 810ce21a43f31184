/*
 * Lists the pouch and panel click actions the click settings choose from.
 */
namespace SelroDor;

internal enum StackAction
{
    None,
    Sort,
    SortByWeight,
    QuickStack,
    Restock,
    QuickStackAndRestock,
    Everything
}
