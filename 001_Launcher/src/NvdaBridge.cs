/*
 * Loads the NVDA controller client library on first use and exposes speech through it. IsRunning
 * and TrySpeak both call EnsureLoaded, which binds three native exports into static delegates
 * under a lock. Any failure to find, copy, load or bind the library leaves the delegates null, and
 * the public calls then report false instead of throwing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Launcher;

internal static class NvdaBridge
{
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate int TestFn();

	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
	private delegate int SpeakFn([MarshalAs(UnmanagedType.LPWStr)] string text);

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate int CancelFn();

	private static readonly object _lock = new object();

	private static bool _loadAttempted;

	private static TestFn _test;

	private static CancelFn _cancel;

	private static SpeakFn _speak;

	/// <summary>
	/// Runs its body at most once per process. The flag is set before any work, so a missing or
	/// unloadable library is never retried on later calls. A second thread waiting on the lock
	/// returns as soon as the first one finishes.
	/// </summary>
	private static void EnsureLoaded()
	{
		lock (_lock)
		{
			if (_loadAttempted)
				return;
			_loadAttempted = true;

			try
			{
				string baseDir = AppDomain.CurrentDomain.BaseDirectory;
				// The GameData subfolder is checked first, then the application folder itself.
				string dllPath = Path.Combine(baseDir, "GameData", "nvdaControllerClient64.dll");
				if (!File.Exists(dllPath))
					dllPath = Path.Combine(baseDir, "nvdaControllerClient64.dll");
				if (!File.Exists(dllPath))
					return;

				// Each load copies the library to a uniquely named temp file and loads that copy,
				// so the file in the game folder is never held open by this process. Copies left by
				// earlier launches are deleted first (one still loaded elsewhere stays).
				foreach (string old in Directory.GetFiles(Path.GetTempPath(), "NullSectorLauncher_*_nvdaControllerClient64.dll"))
					try { File.Delete(old); } catch (Exception) { }
				string tmpPath = Path.Combine(Path.GetTempPath(), "NullSectorLauncher_" + Guid.NewGuid().ToString("N") + "_nvdaControllerClient64.dll");

				try
				{
					File.Copy(dllPath, tmpPath, overwrite: false);
				}
				catch (IOException)
				{
					return;
				}

				if (!NativeLibrary.TryLoad(tmpPath, out nint library))
				{
					File.Delete(tmpPath);
					return;
				}
				// The delegates are assigned only when all three exports exist, so a non-null
				// _test also means _speak and _cancel are set.
				if (NativeLibrary.TryGetExport(library, "nvdaController_testIfRunning", out nint addressOfTest)
					&& NativeLibrary.TryGetExport(library, "nvdaController_speakText", out nint addressOfSpeak)
					&& NativeLibrary.TryGetExport(library, "nvdaController_cancelSpeech", out nint addressOfCancel))
				{
					_test = Marshal.GetDelegateForFunctionPointer<TestFn>(addressOfTest);
					_speak = Marshal.GetDelegateForFunctionPointer<SpeakFn>(addressOfSpeak);
					_cancel = Marshal.GetDelegateForFunctionPointer<CancelFn>(addressOfCancel);
				}
			}
			catch (Exception)
			{
			}
		}
	}

	public static bool IsRunning()
	{
		EnsureLoaded();
		try
		{
			return _test != null && _test() == 0;
		}
		catch
		{
			return false;
		}
	}

	public static bool TrySpeak(string text, bool interrupt)
	{
		if (!IsRunning())
		{
			return false;
		}

		try
		{
			if (interrupt)
			{
				_cancel?.Invoke();
			}
			// The native functions return 0 on success. Any other code, or an exception during the
			// call, yields false.
			return _speak(text) == 0;
		}
		catch
		{
			return false;
		}
	}
}
