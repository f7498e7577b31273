/*
 * Declares interface contracts for stored scan documents: document identity fields, drive details,
 * and file clean-up results grouped by category with per-directory policies and day settings; no
 * implementation appears here.
 */
namespace Torvabex.Client.Scans.Model {
  /// <summary>
  /// Member names keep their lowercase and underscore forms, so renaming them changes the property
  /// names a default JSON serializer writes.
  /// </summary>
  public interface IAzureDocument {
    string DocumentType { get; }
    string id { get; set; }

    string _rid { get; set; }

    string _self { get; set; }

    string _etag { get; set; }

    string _attachments { get; set; }

    string _ts { get; set; }

  }

  public interface IDriveInfo {
    long AvailableFreeSpace { get; set; }

    string DriveFormat { get; set; }

    string DriveType { get; set; }

    string Name { get; set; }

    long TotalFreeSpace { get; set; }

    long TotalSize { get; set; }

    string VolumeLabel { get; set; }
  }

  /// <summary>
  /// Combines the user and document identity contracts with one clean-up info block per file
  /// category and the scan's totals.
  /// </summary>
  public interface IFileCleanUpScanDocument : IUserIdentifiableDocument, IAzureDocument {
    int TotalFileCount { get; set; }

    long TotalCleanUpSize { get; set; }

    bool IsLaptop { get; set; }

    IFileCleanUpInfo WindowsTempFiles { get; set; }

    IFileCleanUpInfo ApplicationTempFiles { get; set; }

    IFileCleanUpInfo TemporaryInternetFiles { get; set; }

    IFileCleanUpInfo DownloadedFiles { get; set; }

    IFileCleanUpInfo GoogleFiles { get; set; }

    IFileCleanUpInfo EdgeFiles { get; set; }

    IFileCleanUpInfo Thumbnails { get; set; }

    IFileCleanUpInfo RecycleBin { get; set; }

    IScanInfo ScanInfo { get; set; }

    long HibernationFileSize { get; set; }

    int ProductId { get; set; }
  }

  public interface IFileCleanUpScanSummary {
    int TotalFileCount { get; set; }

    long TotalCleanUpSize { get; set; }

    bool IsLaptop { get; set; }

    long HibernationFileSize { get; set; }
  }

  /// <summary>
  /// Describes one directory with a search pattern and a TimeSpan limit.
  /// </summary>
  public interface IDirectoryCleanUpPolicy {
    string DirectoryPathName { get; set; }

    string SearchPattern { get; set; }

    TimeSpan OlderThan { get; set; }
  }

  public interface IFileCleanUpInfo {
    int NumberCleanUpFiles { get; set; }

    long TotalFileSize { get; set; }

    List<IDirectoryCleanUpPolicy> Policies { get; set; }
  }

  public interface IFCUScanParams {

    int WindowsTempFileDays { get; set; }

    int ApplicationTempFileDays { get; set; }

    int DownloadedFileDays { get; set; }

    int GoogleFileDays { get; set; }

    int ThumbnailCacheDays { get; set; }

    int TemporaryInternetFileDays { get; set; }

  }
}
