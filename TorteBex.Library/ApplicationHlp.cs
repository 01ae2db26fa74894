using System;
using System.IO;
using System.Reflection;

namespace TorteBex.Library
{
	/// <summary>Каталоги приложения.</summary>
	public static partial class ApplicationHlp
	{
		/// <summary>
		/// Lazy runs the write probe only once per process, and by default it is thread-safe.
		/// </summary>
		static readonly Lazy<string> imageDir = new Lazy<string>(FindImageDir);

		/// <summary>Каталог, где лежат сборки приложения.</summary>
		public static string RealDir()
		{
			// A trailing separator is removed, so "C:\app\" gives "C:\app".
			return Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		}

		/// <summary>
		/// Рабочий каталог-образ, когда в каталог приложения нельзя писать (каталог данных пользователя), иначе null.
		/// </summary>
		public static string AppImageDir()
		{
			return imageDir.Value;
		}

		static string FindImageDir()
		{
			string real = RealDir();
			try
			{
				// Writability is tested by creating and deleting a uniquely named empty file; any
				// failure picks the user data directory.
				string probe = Path.Combine(real, ".write_probe_" + Guid.NewGuid().ToString("N"));
				File.WriteAllBytes(probe, Array<byte>.Empty);
				File.Delete(probe);
				return null;
			}
			catch (Exception)
			{
				// Falls back to this library's assembly name when there is no entry assembly.
				string name = (Assembly.GetEntryAssembly() ?? typeof(ApplicationHlp).Assembly).GetName().Name;
				string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), name);
				Directory.CreateDirectory(dir);
				return dir;
			}
		}

		/// <summary>
		/// Абсолютный путь относительно каталога приложения (образа, если он есть).
		/// userData = false: поставляемые файлы; если в образе такого нет, а в каталоге приложения есть, берётся он.
		/// </summary>
		public static string MapPath(string relativePath, bool userData = true)
		{
			string real = RealDir();
			string image = AppImageDir();
			// A null relativePath maps to the base directory itself.
			string path = Path.GetFullPath(Path.Combine(image ?? real, relativePath ?? ""));
			// The fallback to the application directory applies only when userData is false and
			// nothing exists at the image path.
			if (image != null && !userData && !File.Exists(path) && !Directory.Exists(path))
			{
				string realPath = Path.GetFullPath(Path.Combine(real, relativePath ?? ""));
				if (File.Exists(realPath) || Directory.Exists(realPath))
					return realPath;
			}
			return path;
		}
	}
}
