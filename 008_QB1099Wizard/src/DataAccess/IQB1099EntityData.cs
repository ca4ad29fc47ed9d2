using System;
using QB1099Wizard.Commands;
using static QB1099Wizard.DataAccess.QB1099EntityFactory;

namespace QB1099Wizard.DataAccess
{
    /// <summary>
    /// This interface defines the methods which are used by all the derived classes
    /// for accessing the database object and consecutively updating the entity.
    /// </summary>
    public interface IQB1099EntityData
    {
        /// <summary>
        /// Implementations fill repository data and report progress through EntityLoadCommand.
        /// </summary>
        void Load1099EntityData();
        event EventHandler<QB1099VendorLoadCmdArgs> EntityLoadCommand;
    }
}
