/*
 * Holds product-wide constants: service and product names, supported UI language codes, OEM
 * identity and contact addresses. The event source title and OEM name are built from other
 * constants. Languages is a mutable static array, not a constant.
 */
namespace FaceRecognitionService
{
    public class ProductInfo
    {
        public static string[] Languages = new string[] { "en-US", "ru-RU" };
        public const string CompanyName = "Ralsavel";
        public const string ProductName = "Ralsavel Face Recognition";
        public const string ServiceName = "FaceRecognitionService";
        public const byte OemId = 1;
        public const string CkProductId = "";
        public const string DefaultExternalEventSourceTitle = ProductName + " Service";
        public const string SupportEmail = "support@vendor.example";
        public const string SalesEmail = "sales@vendor.example";
        public const string OemName = CompanyName;
    }
}
