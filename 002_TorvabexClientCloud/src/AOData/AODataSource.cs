/*
 * Pairs an AODataModel in Data with a URL string in UrlSource.
 */
namespace Torvabex.Client.Cloud.AOData
{
    public class AODataSource
    {
        public AODataModel Data { get; set; }
        public string UrlSource { get; set; }
    }
}
