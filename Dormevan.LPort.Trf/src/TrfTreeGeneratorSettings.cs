/*
 * Holds the options for tree generation and builds them from an application settings collection,
 * where each recognized key replaces its field default only when it yields a non-null value.
 */
using System.Collections.Specialized;
using TorteBex.Library;

namespace Dormevan.LPort.Trf
{
    public class TrfTreeGeneratorSettings
    {
        public bool IsAddOldHdaItems = false;
        public bool IsAddOldAnalogJournal = false;
        public bool IsAddDaItemsAsChild = true;
        public bool IsHideHistSubItems = false;
        public string ItemNameTemplate = "{0}";
        
        public static TrfTreeGeneratorSettings Load(NameValueCollection appSettings)
        {
            // Each flag is read as a nullable bool, so a missing key, or any value ToTypeOrDefault
            // maps to null, leaves the default in place instead of forcing false.
            bool? addOldHdaItems = appSettings["Trf.AddOldHdaItems"].ToTypeOrDefault<bool?>();
            bool? addOldAnalogJournal = appSettings["Trf.AddOldAnalogJournal"].ToTypeOrDefault<bool?>();
            bool? isAddDaItemsAsChild = appSettings["Trf.AddDaItemsAsChild"].ToTypeOrDefault<bool?>();
            bool? isHideHistSubItems = appSettings["Trf.HideHistSubItems"].ToTypeOrDefault<bool?>();
            // The template is taken as the raw string without conversion, so an empty value still
            // replaces the default.
            string? itemNameTemplate = appSettings["Trf.ItemNameTemplate"];
            
            var sett = new TrfTreeGeneratorSettings();
            // For example, if only Trf.AddDaItemsAsChild is set to false, that field becomes false
            // and every other field keeps its default.
            if (addOldHdaItems != null)
                sett.IsAddOldHdaItems = addOldHdaItems.Value;            
            if (addOldAnalogJournal != null)
                sett.IsAddOldAnalogJournal = addOldAnalogJournal.Value;
            if (isAddDaItemsAsChild != null)
                sett.IsAddDaItemsAsChild = isAddDaItemsAsChild.Value;
            if (isHideHistSubItems != null)
                sett.IsHideHistSubItems = isHideHistSubItems.Value;
            if (itemNameTemplate != null)
                sett.ItemNameTemplate = itemNameTemplate;

            return sett;
        }
    }
}
