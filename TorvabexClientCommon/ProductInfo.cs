using System.Reflection;
using System.Resources;
using Newtonsoft.Json;

namespace Torvabex.Client.Common
{
    /// <summary>Product identity, read from the ProductInfo resource of ProductInfo.dll beside the executable, or from JSON.</summary>
    public class ProductInfo
    {
        public int ProductId { get; set; }
        public string AppName { get; set; }
        public string AppNameShort { get; set; }
        public string ExeName { get; set; }
        public string CompanyFullName { get; set; }
        public string CompanyNameShort { get; set; }
        public string Source { get; set; }

        /// <summary>Loads the JSON resource named ProductInfo; an error comes back in <paramref name="ex"/> with a null result.</summary>
        public static ProductInfo FromLocalDirectory(ref Exception ex, string assemblyFile = "ProductInfo.dll", string resourceName = "ProductInfo.Resource1")
        {
            try
            {
                string path = Path.Combine(AppContext.BaseDirectory, assemblyFile);
                Assembly assembly = Assembly.LoadFrom(path);
                ProductInfo info = FromJson(new ResourceManager(resourceName, assembly).GetString(nameof(ProductInfo)));
                info.Source = $"{assembly.FullName} : {resourceName}";
                return info;
            }
            catch (Exception e)
            {
                ex = e;
                return null;
            }
        }

        public static ProductInfo FromJson(string json) => JsonConvert.DeserializeObject<ProductInfo>(json);

        public string ToJson() => JsonConvert.SerializeObject(this, Formatting.Indented);
    }

    /// <summary>Product identifiers; <see cref="ProductInfo.ProductId"/> holds one as an int.</summary>
    public enum ProductsEnum
    {
        UnknownOrNA = 0
    }
}
