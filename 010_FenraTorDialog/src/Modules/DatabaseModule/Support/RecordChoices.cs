using System;
using System.Collections.Generic;
using System.Linq;
using FenraTor.DAL.Entities;

namespace FenraTor.Dialog.Modules.DatabaseModule.Support
{
    /// <summary>
    /// Choices of the record editors.
    /// </summary>
    public static class CategoryHelper
    {
        public static List<Categories> GetCategories() => Enum.GetValues(typeof(Categories)).Cast<Categories>().ToList();
    }

    public static class RecordTypeHelper
    {
        /// <summary>Every record type but personal bests, which have a dialog of their own.</summary>
        public static List<RecordTypes> GetRecordTypes() =>
            Enum.GetValues(typeof(RecordTypes)).Cast<RecordTypes>().Where(x => x != RecordTypes.Personal).ToList();
    }
}
