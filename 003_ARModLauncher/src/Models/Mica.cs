/*
 * Enables the Windows 11 Mica backdrop and dark-mode icons through dwmapi's DwmSetWindowAttribute.
 * EnableWindowEffects runs first: when the app setting is on and the build is 22000 or later, it
 * clears the window and close-button brushes and subscribes Window_ContentRendered to the window's
 * presentation source. That handler then picks EnableMicaBeta or EnableMicaDev from the cached
 * SystemVersion, and both write to the HwndSource handle.
 */
using HandyControl.Controls;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ARModLauncher.Models
{
	public static class Mica
	{
		/// <summary>
		/// Convenience overload that copies the int into a local passed by ref, sends a size of
		/// four bytes from Marshal.SizeOf&lt;int&gt;, and returns the native result.
		/// </summary>
		public static int DwmSetWindowAttribute(IntPtr hwnd, DwmWindowAttribute attribute, int parameter)
		{
			return DwmSetWindowAttribute(hwnd, attribute, ref parameter, Marshal.SizeOf<int>());
		}

		/// <summary>
		/// Sets the backdrop-type attribute to the MICA enum value, and is chosen for builds 22523
		/// and later.
		/// </summary>
		public static void EnableMicaDev(HwndSource source)
		{
			// enable dark mode for icons
			int trueValue = 0x01;
			DwmSetWindowAttribute(source.Handle, DwmWindowAttribute.DWMWA_USE_IMMERSE_DARK_MODE, ref trueValue, Marshal.SizeOf(typeof(int)));

			// enable mica effect
			DwmSetWindowAttribute(source.Handle, DwmWindowAttribute.DWMWA_SYSTEMBACKDROP_TYPE, (int)SystemBackdropType.MICA);
		}

		/// <summary>
		/// Reuses the same value 1 as the on flag for the older mica attribute.
		/// </summary>
		public static void EnableMicaBeta(HwndSource source)
		{
			// enable dark mode for icons
			int trueValue = 0x01;
			DwmSetWindowAttribute(source.Handle, DwmWindowAttribute.DWMWA_USE_IMMERSE_DARK_MODE, ref trueValue, Marshal.SizeOf(typeof(int)));

			// enable mica effect
			DwmSetWindowAttribute(source.Handle, DwmWindowAttribute.DWMWA_MICA_EFFECT, ref trueValue, Marshal.SizeOf(typeof(int)));
		}

		[Flags]
		public enum DwmWindowAttribute : uint
		{
			DWMWA_USE_IMMERSE_DARK_MODE = 20, // Windows 11 22000
			DWMWA_SYSTEMBACKDROP_TYPE = 38, // Windows 11 22523
			DWMWA_MICA_EFFECT = 0x0405, // Windows Insider only
		}

		[DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
		public static extern int DwmSetWindowAttribute(IntPtr hwnd, DwmWindowAttribute dwAttribute, ref int pvAttribute, int cbAttribute);

		[Flags]
		public enum SystemBackdropType
		{
			AUTO = 0,
			DISABLE = 1,
			MICA = 2,
			ACRYLIC = 3,
			TABBED = 4
		}

		private static Version _systemVersion = null;

		/// <summary>
		/// Read lazily from the output of cmd /c ver, where the first run of digits and dots
		/// becomes the Version. On any failure an error box is shown and the cache stays null, so
		/// the next read runs the command again.
		/// </summary>
		public static Version SystemVersion
		{
			get
			{
				if (_systemVersion == null)
				{
					try
					{
						var process = new System.Diagnostics.Process
						{
							StartInfo = new System.Diagnostics.ProcessStartInfo
							{
								FileName = "cmd.exe",
								Arguments = "/c ver",
								CreateNoWindow = true,
								UseShellExecute = false,
								RedirectStandardInput = true,
								RedirectStandardOutput = true,
								RedirectStandardError = true
							}
						};

						process.Start();

						string versionText = process.StandardOutput.ReadToEnd();

						process.WaitForExit();
						process.Close();

						var versionRegex = @"[0-9.]+";

						_systemVersion = new Version(System.Text.RegularExpressions.Regex.Match(versionText, versionRegex).Value);
					}
					catch (Exception ex)
					{
						var _ = App.ShowMessageBox(ex.Message, Panuon.UI.Silver.MessageBoxIcon.Error);
					}
				}

				return _systemVersion;
			}
		}

		public static void EnableWindowEffects(object sender, HandyControl.Controls.Window window)
		{
			// A null SystemVersion makes the lifted comparison false, so the effects stay off.
			if (AppData.EnableWindowEffects && SystemVersion?.Build >= 22000)
			{
				window.Background = System.Windows.Media.Brushes.Transparent;
				window.CloseButtonBackground = System.Windows.Media.Brushes.Transparent;
				window.CloseButtonForeground = System.Windows.Media.Brushes.Transparent;
				window.CloseButtonHoverBackground = System.Windows.Media.Brushes.Transparent;
				window.CloseButtonHoverForeground = System.Windows.Media.Brushes.Transparent;

				PresentationSource.FromVisual((System.Windows.Media.Visual)sender).ContentRendered += Window_ContentRendered;
			}
		}

		public static void Window_ContentRendered(object sender, EventArgs e)
		{
			const int Min21h2Limit = 22000;
			const int Min21h2BuildRevLimit = 100;
			const int MicaBuildLimitInclued = 22494;
			const int MicaBuildLimitExclued = 22523;

			int? buildNumber = SystemVersion?.Build;
			int? revNumber = SystemVersion?.Revision;
			App.Log($"[{nameof(Mica)}] System Version Build={buildNumber}, Revision={revNumber}.");

			if (buildNumber is null || revNumber is null) return;

			// For example, build 22000 with revision 194 reaches the last case and gets the beta
			// path because 194 > 100. Build 22494 gets beta, 22500 matches no case and nothing
			// changes, and 22523 and up gets the dev path.
			switch (buildNumber)
			{
				case > Min21h2Limit and <= MicaBuildLimitInclued:
					EnableMicaBeta((HwndSource)sender);
					break;
				case >= MicaBuildLimitExclued:
					EnableMicaDev((HwndSource)sender);
					break;
				case Min21h2Limit:
					if (revNumber > Min21h2BuildRevLimit) EnableMicaBeta((HwndSource)sender);
					break;
			}
		}
	}
}
