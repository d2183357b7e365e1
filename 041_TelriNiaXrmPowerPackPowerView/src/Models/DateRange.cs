/*
 * Relative date windows, from All through past and future spans, numbered consecutively from 0 in
 * declaration order.
 */
namespace TelriNia.Xrm.PowerPack.PowerView.Models
{
    public enum DateRange
    {
        All = 0,
        Last12Months,
        Last6Months,
        Last90Days,
        Last30Days,
        Last7Days,
        Yesterday,
        Today,
        Tomorrow,
        Next7Days,
        Next30Days,
        Next90Days,
        Next6Months,
        Next12Months
    }
}
