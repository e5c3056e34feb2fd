/*
 * Holds the identifier strings that services are looked up by. GetUrlAsync lowercases every
 * identifier, so a lookup matches these names in any case, and the constructor always maps
 * BralalorConnect to the Connect location itself.
 */
namespace Valtara.Bralalor.Connect
{
    public static class ServiceIdentifiers
    {
        public const string StsCore = "STS.Core";
        public const string StsProfile = "STS.Profile";

        public const string BralalorMain = "BRALALOR";
        public const string BralalorCosm = "COSM";
        public const string BralalorCustomers = "BRALALOR.Customers";
        public const string BralalorAdmin = "BRALALOR.Admin";

        public const string MyDranera = "BRALALOR.MyDranera";
        public const string PublicMoo = "PublicMoo";
        public const string OnlineShop = "BRALALOR.OnlineShop";
        public const string MooMan = "BRALALOR.MooMan";
        public const string Ocr = "BRALALOR.Ocr";
        public const string BralalorConnect = "BRALALOR.Connect";
        public const string Awo = "AWO";
    }
}
