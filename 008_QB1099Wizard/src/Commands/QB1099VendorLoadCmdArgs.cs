using System;

namespace QB1099Wizard.Commands
{
    /// <summary>
    /// Raised through IQB1099EntityData.EntityLoadCommand once an entity-data class has filled the
    /// repository; Count is the number of entities read from the company file.
    /// </summary>
    public class QB1099VendorLoadCmdArgs : EventArgs
    {
        public QB1099VendorLoadCmdArgs(int count)
        {
            Count = count;
        }

        public int Count { get; private set; }
    }
}
