using TWebApi;
namespace ValtaRia.Controllers
{
    internal static partial class Tools
    {
        public static class TLookup { public static readonly TableIndex NUM = Lookup.Table_Num; }
        // The job object of an id (a progress bar is known by its progress id).
        public static T ObjFromId<T>(TConnection conn, int id) where T : new() => new T();
        public static uint LookupNumber(TableIndex table, uint id) => TConvert.ToUInt(global::TWebApi.TLookup.GetStringX(table, Lookup.Field_DescA, id));
    }
}
