/*
 * Moves 1099 data between the host company file, reached through ProxyToQB, and the shared
 * QB1099DataRepository. Each Load fills the repository from the host's list and then raises
 * EntityLoadCommand with the number of items the host returned. Each Update sends repository data
 * back to the host. Vendors and accounts send only what the repository reports as modified, while
 * thresholds send the whole list. An update therefore relies on an earlier load having filled the
 * repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QB1099Wizard.Commands;
using QB1099Wizard.Model;

namespace QB1099Wizard.DataAccess
{
    /// <summary>
    /// Base of the entity-data classes: Load1099EntityData reads the company file into the
    /// repository, Update1099EntityData writes the repository's changes back.
    /// </summary>
    public abstract class QBEntityData : IQB1099EntityData
    {
        public event EventHandler<QB1099VendorLoadCmdArgs> EntityLoadCommand;

        public abstract void Load1099EntityData();
        public abstract void Update1099EntityData();

        protected void OnEntityLoaded(int count)
        {
            // The handler is copied to a local before the null test, so a subscriber removed
            // between the test and the call cannot leave a null to invoke.
            EventHandler<QB1099VendorLoadCmdArgs> handler = EntityLoadCommand;
            if (handler != null)
            {
                // The count is what the host returned in this load, not the repository's total.
                handler(this, new QB1099VendorLoadCmdArgs(count));
            }
        }
    }

    /// <summary>
    /// Vendors: the company keeps four address lines; the entity rebuilds its one-line address
    /// from them when Address4 is set, and splits it back into lines when Address is edited.
    /// </summary>
    public class QBVendorEntityData : QBEntityData
    {
        public override void Load1099EntityData()
        {
            QB1099DataRepository repository = QB1099DataRepository.Instance;
            List<ProxyToQB.Vendor> vendors = new ProxyToQB().Get1099Vendors();
            // Each host vendor becomes a new entity, copied field by field and added to the
            // repository.
            foreach (ProxyToQB.Vendor vendor in vendors)
            {
                QBVendorEntity entity = new QBVendorEntity();
                entity.Id = vendor.Id;
                entity.Name = vendor.Name;
                entity.TaxID = vendor.TaxID;
                entity.Phone = vendor.Phone;
                entity.Is1099 = vendor.Is1099;
                entity.Address1 = vendor.Address1;
                entity.Address2 = vendor.Address2;
                entity.Address3 = vendor.Address3;
                // Address4 is set after the other three lines, so the one-line address is rebuilt
                // with all four lines already in place.
                entity.Address4 = vendor.Address4;
                entity.City = vendor.City;
                entity.State = vendor.State;
                entity.Zip = vendor.Zip;
                repository.AddNewVendor(entity);
            }
            repository.RefreshVendorCollection();
            // The event is raised after the refresh, so listeners see the filled collection.
            OnEntityLoaded(vendors.Count);
        }

        public override void Update1099EntityData()
        {
            ProxyToQB host = new ProxyToQB();
            foreach (QBVendorEntity entity in QB1099DataRepository.Instance.GetModifiedVendors())
            {
                host.Update1099Vendor(new ProxyToQB.Vendor
                {
                    Id = entity.Id,
                    Name = entity.Name,
                    TaxID = entity.TaxID,
                    Phone = entity.Phone,
                    Is1099 = entity.Is1099,
                    Address1 = entity.Address1.Trim(),
                    Address2 = entity.Address2.Trim(),
                    Address3 = entity.Address3.Trim(),
                    Address4 = entity.Address4.Trim(),
                    City = entity.City,
                    State = entity.State,
                    Zip = entity.Zip
                });
            }
        }
    }

    /// <summary>
    /// Accounts and their 1099 box; the backup taken after loading is what "uncheck all to Box 7"
    /// restores.
    /// </summary>
    public class QBAccountEntityData : QBEntityData
    {
        public override void Load1099EntityData()
        {
            QB1099DataRepository repository = QB1099DataRepository.Instance;
            List<ProxyToQB.Account> accounts = new ProxyToQB().Get1099Accounts();
            foreach (ProxyToQB.Account account in accounts)
            {
                repository.AddNewAccount(new QBAccountEntity { Id = account.Id, Account = account.Name, Box = account.Box });
            }
            repository.RefreshAccountCollection();
            // The backup is taken right after loading, so it holds the boxes as the host had them,
            // before any edit.
            repository.CreateAccountBackup();
            OnEntityLoaded(accounts.Count);
        }

        public override void Update1099EntityData()
        {
            ProxyToQB host = new ProxyToQB();
            foreach (QBAccountEntity account in QB1099DataRepository.Instance.GetModifiedAccounts())
            {
                host.Update1099Account(account.Id, account.Box);
            }
        }
    }

    /// <summary>
    /// The filing threshold of each 1099 box; the boxes also fill the account mapping choices.
    /// </summary>
    public class QBThresholdEntityData : QBEntityData
    {
        public override void Load1099EntityData()
        {
            List<ProxyToQB.Threshold> thresholds = new ProxyToQB().Get1099Thresholds();
            // The threshold list is replaced as a whole rather than added to, so loading again
            // does not duplicate boxes. The host's Amount becomes Threshold.
            QB1099DataRepository.Instance.QBThresholdEntityList = thresholds
                .Select(t => new QBThresholdEntity { Box = t.Box, Threshold = t.Amount }).ToList();
            OnEntityLoaded(thresholds.Count);
        }

        public override void Update1099EntityData()
        {
            ProxyToQB host = new ProxyToQB();
            // Every threshold is written back, whether or not it changed.
            foreach (QBThresholdEntity threshold in QB1099DataRepository.Instance.QBThresholdEntityList)
            {
                host.Update1099Threshold(threshold.Box, threshold.Threshold);
            }
        }
    }
}
