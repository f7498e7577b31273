/*
 * A directory path record with its own ID, an active flag and a free-text comment.
 */
namespace Torvabex.Client.Cloud.AOData
{
    public class AOInitialScanLocation
    {
        public int InitialScansId { get; set; }

        public string Directory { get; set; }

        public bool IsActive { get; set; }

        public string Comment { get; set; }
    }
}
