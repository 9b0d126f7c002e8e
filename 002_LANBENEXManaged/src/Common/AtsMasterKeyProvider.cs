/*
 * Derives encryption key material by cutting a password into 12-character pieces. Encryption mode
 * 1, 2 or 3 selects two, three or four of those pieces, which are passed to
 * AdvancedControlPanel.MakeEncryptionKey; any other mode throws NotImplementedException.
 */
using Ace.Ats;
using System;

namespace LANBENEX.Managed.Common {
  internal struct AtsMasterKeyProvider {

    private const int PieceLength = 12;

    private readonly string password;

    internal AtsMasterKeyProvider(string password) {
      this.password = password;
    }

    internal readonly byte[] GetKeyData(int encryptionMode) {
      switch (encryptionMode) {
        case 1:
          return AdvancedControlPanel.MakeEncryptionKey(Sub(1), Sub(2));
        case 2:
          return AdvancedControlPanel.MakeEncryptionKey(Sub(1), Sub(2), Sub(3));
        case 3:
          return AdvancedControlPanel.MakeEncryptionKey(Sub(1), Sub(2), Sub(3), Sub(4));
        default:
          throw new NotImplementedException($"The encryption mode '{encryptionMode}' is not imlemented yet.");
          }
      }

    /// <summary>
    /// Returns the 1-based piece of up to PieceLength characters. For a 30-character password,
    /// piece 3 is the last 6 characters and piece 4 is an empty string.
    /// </summary>
    private readonly string Sub(int index) {
      var startIndex = (index - 1) * PieceLength;
      var length = password.Length - startIndex;
      if (length > 0) {
        return length > PieceLength ? password.Substring(startIndex, PieceLength) : password.Substring(startIndex);
      }
      return string.Empty;
    }

  }
}
