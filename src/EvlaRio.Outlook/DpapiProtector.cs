using System;
using System.Security.Cryptography;
using System.Text;
using EvlaRio.Core.Settings;

namespace EvlaRio.Outlook {
	/// <summary>
	/// DPAPI im aktuellen Windows-Benutzerkonto. Der Schlüssel ist an das Konto und diese Maschine gebunden.
	/// Die Entropy ist kein Geheimnis – sie trennt nur Anwendungen voneinander.
	/// </summary>
	internal sealed class DpapiProtector : ISecretProtector {
		/// <summary>
		/// Changing this text makes all earlier stored values unreadable, so Unprotect would return
		/// null for them.
		/// </summary>
		private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EvlaRio Outlook-Add-in");

		public string Protect(string plain) {
			var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser);
			return Convert.ToBase64String(data);
		}

		/// <summary>
		/// Returns null instead of throwing for non-Base64 text or unreadable data; callers must
		/// treat null as missing.
		/// </summary>
		public string Unprotect(string protectedValue) {
			try {
				var data = ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), Entropy, DataProtectionScope.CurrentUser);
				return Encoding.UTF8.GetString(data);
			} catch (CryptographicException) {
				return null; // anderes Konto/anderer Rechner oder beschädigte Daten
			} catch (FormatException) {
				return null;
			}
		}
	}
}
