/*
 * Describes one email field by logical name, display name, optional column number and primary
 * flag. Fields sort by column number, and fields with no column come before fields that have one.
 */
using System;

namespace TelriNia.Xrm.PowerPack.PowerMap.Extensions
{
    public class EmailFieldInfo : IComparable<EmailFieldInfo>
    {
        public EmailFieldInfo(string strLogicalName, int? nColumnNumber, string strDisplayName, bool bIsPrimary)
        {
            this.LogicalName = strLogicalName;
            this.ColumnNumber = nColumnNumber;
            this.DisplayName = strDisplayName;
            this.IsPrimary = bIsPrimary;
        }
        public int? ColumnNumber { get; set; }

        public string LogicalName { get; set; }

        public string DisplayName { get; set; }

        public bool IsPrimary { get; set; }

        public int CompareTo(EmailFieldInfo fldOther)
        {
            // A null other field sorts before this one.
            if (fldOther == null)
            {
                return 1;
            }
            // If both fields lack a column number they compare equal; if only this one lacks it,
            // it sorts first.
            if (null == fldOther.ColumnNumber && null == ColumnNumber)
            {
                return 0;
            }
            else if (null == fldOther.ColumnNumber)
            {
                return 1;
            }
            else if (null == ColumnNumber)
            {
                return -1;
            }
            // Both columns are known to be set here. For example, columns 3 and 5 differ by -2, so
            // the result is -1.
            if ((ColumnNumber - fldOther.ColumnNumber) < 0)
            {
                return -1;
            }
            else if ((ColumnNumber - fldOther.ColumnNumber) > 0)
            {
                return 1;
            }
            return 0;
        }
    }
}
