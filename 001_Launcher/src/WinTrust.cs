/*
 * Checks a file's Authenticode signature by calling WinVerifyTrust with the generic verify action,
 * and returns the raw result as an unsigned code, where zero means the signature verified. Verify
 * copies the path and a file-info struct into unmanaged memory and points the trust data at them.
 * It then runs a verify pass followed by a close pass, and frees both buffers in finally.
 */
using System;
using System.Runtime.InteropServices;

namespace Launcher;

internal static class WinTrust
{
	/// <summary>
	/// Both structs must keep this field order and these types, because they are passed to native
	/// code by layout; cbStruct tells the API which size it was given.
	/// </summary>
	private struct WINTRUST_FILE_INFO
	{
		public uint cbStruct;

		public IntPtr pcwszFilePath;

		public IntPtr hFile;

		public IntPtr pgKnownSubject;
	}

	private struct WINTRUST_DATA
	{
		public uint cbStruct;

		public IntPtr pPolicyCallbackData;

		public IntPtr pSIPClientData;

		public uint dwUIChoice;

		public uint fdwRevocationChecks;

		public uint dwUnionChoice;

		public IntPtr pFile;

		public uint dwStateAction;

		public IntPtr hWVTStateData;

		public IntPtr pwszURLReference;

		public uint dwProvFlags;

		public uint dwUIContext;

		public IntPtr pSignatureSettings;
	}

	private const uint WTD_UI_NONE = 2u;

	private const uint WTD_REVOKE_NONE = 0u;

	private const uint WTD_CHOICE_FILE = 1u;

	private const uint WTD_STATEACTION_VERIFY = 1u;

	private const uint WTD_STATEACTION_CLOSE = 2u;

	private const uint WTD_REVOCATION_CHECK_NONE = 16u;

	private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 4096u;

	private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

	[DllImport("wintrust.dll", ExactSpelling = true)]
	private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

	public static uint Verify(string path)
	{
		IntPtr pathPtr = Marshal.StringToHGlobalUni(path);
		IntPtr fileInfoPtr = IntPtr.Zero;
		try
		{
			WINTRUST_FILE_INFO fileInfo = default(WINTRUST_FILE_INFO);
			fileInfo.cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>();
			fileInfo.pcwszFilePath = pathPtr;
			fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
			Marshal.StructureToPtr(fileInfo, fileInfoPtr, fDeleteOld: false);
			WINTRUST_DATA trustData = default(WINTRUST_DATA);
			trustData.cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>();
			trustData.dwUIChoice = WTD_UI_NONE;
			trustData.fdwRevocationChecks = WTD_REVOKE_NONE;
			trustData.dwUnionChoice = WTD_CHOICE_FILE;
			trustData.pFile = fileInfoPtr;
			trustData.dwStateAction = WTD_STATEACTION_VERIFY;
			// Revocation is disabled in both places: there is no revocation check, and URL
			// retrieval is limited to cached data.
			trustData.dwProvFlags = WTD_REVOCATION_CHECK_NONE | WTD_CACHE_ONLY_URL_RETRIEVAL;
			Guid actionId = GenericVerifyV2;
			int result = WinVerifyTrust(IntPtr.Zero, ref actionId, ref trustData);
			// The close pass reuses trustData, whose hWVTStateData was filled by the verify call,
			// so the provider can release that state; the close call's own result is ignored.
			trustData.dwStateAction = WTD_STATEACTION_CLOSE;
			WinVerifyTrust(IntPtr.Zero, ref actionId, ref trustData);
			return (uint)result;
		}
		finally
		{
			if (fileInfoPtr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(fileInfoPtr);
			}
			Marshal.FreeHGlobal(pathPtr);
		}
	}
}
