using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Torvabex.Client.Scans {
  //==============================================
  // This is the "Helper" class, for manipulating
  // a byte array of hash info instead of a string.
  //==============================================
  public class Hashes {
    /// <summary>
    /// Spaces are ignored, so "0A 1B" and "0A1B" both yield two bytes; an odd count or a non-hex
    /// pair throws.
    /// </summary>
    public static byte[] HashBytesFromHashString(string strHash) {
      strHash = strHash.Replace(" ", "");
      if (strHash.Length % 2 != 0) {
        throw new ArgumentException("String is not a hash string.");
      }

      byte[] Out = new byte[strHash.Length / 2];
      for (int i = 0; i < strHash.Length; i += 2) {
        Out[i / 2] = Convert.ToByte(strHash.Substring(i, 2), 16);
      }

      return Out;
    }

    //==============================================
    // This method takes in a byte array and converts
    // it back into a string that can be used by the
    // hashing methods.
    //
    // Returns the string of the binary file's hash
    //==============================================
    public static string GetHashString(byte[] hash) {
      // An empty array gives an empty string; otherwise two uppercase hex digits per byte.
      if (hash.Length == 0) {
        return String.Empty;
      }
      StringBuilder sb = new StringBuilder();
      for (int i = 0; i < hash.Length; i++) {
        sb.Append(hash[i].ToString("X2"));
      }

      return sb.ToString();
    }

    //==============================================
    // GetProcessHashMD5 takes in a full file path
    // for a given binary file, and then hashes the
    // file.
    //
    // Returns a byte array of the hash, otherwise
    // throws an exception delineating the error
    //==============================================
    public static byte[] GetProcessHashMD5(string strFilePathName) {
      if (!File.Exists(strFilePathName)) {
        throw new FileNotFoundException("The File '" + strFilePathName + "' does not exist");
      }

      // Reads the file in 1024-byte chunks so large files are never loaded whole.
      byte[] data = new byte[1024];

      using (MD5 hasher = MD5.Create()) {
        using (FileStream stream = File.OpenRead(strFilePathName)) {
          int bytesWritten = 0;
          do {
            bytesWritten = stream.Read(data, 0, data.Length);
            if (bytesWritten > 0) {
              hasher.TransformBlock(data, 0, bytesWritten, null, 0);
            } else {
              // A zero-byte read marks the end of the file; the hash is only available after
              // TransformFinalBlock.
              hasher.TransformFinalBlock([], 0, 0);
              return hasher.Hash;
            }
          } while (bytesWritten > 0);
        }
      }

      throw new FileNotFoundException("Could not compute hash for file path '" + strFilePathName + "'");
    }


    //==============================================
    // GetProcessHashMD5String takes in a full file
    // path for a given binary file, and then hashes
    // the file.
    //
    // Returns a string of the hash, otherwise
    // throws an exception delineating the error
    //==============================================
    public static string GetProcessHashMD5String(string strFilePathName) {
      return GetHashString(GetProcessHashMD5(strFilePathName));
    }

    /// <summary>
    /// Returns null when the file is unsigned or the certificate cannot be read.
    /// </summary>
    public static X509Certificate GetProcessCert(string strFilePathName) {
      X509Certificate cert = null;
      try {
        cert = X509Certificate.CreateFromSignedFile(strFilePathName);
      } catch (Exception ) {
        // eat if no cert is found
      }
      return cert;
    }

    /// <summary>
    /// A missing file throws, but an unsigned file gives an empty string.
    /// </summary>
    public static string GetProcessCertThumbprint(string strFilePathName) {
      if (!File.Exists(strFilePathName)) {
        throw new FileNotFoundException("The File '" + strFilePathName + "' does not exist");
      }

      try {
        X509Certificate cert = X509Certificate.CreateFromSignedFile(strFilePathName);
        return GetHashString(cert.GetCertHash());

      } catch (Exception) {
        // eat if no cert is found
        return String.Empty;
      }
    }
  }
}
