using System;
using System.Runtime.InteropServices;

namespace Launcher;

internal static class WinTrust
{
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
		IntPtr intPtr = Marshal.StringToHGlobalUni(path);
		IntPtr intPtr2 = IntPtr.Zero;
		try
		{
			WINTRUST_FILE_INFO wINTRUST_FILE_INFO = default(WINTRUST_FILE_INFO);
			wINTRUST_FILE_INFO.cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>();
			wINTRUST_FILE_INFO.pcwszFilePath = intPtr;
			WINTRUST_FILE_INFO structure = wINTRUST_FILE_INFO;
			// The file-info struct must live in unmanaged memory because WINTRUST_DATA carries
			// only a pointer to it.
			intPtr2 = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
			Marshal.StructureToPtr(structure, intPtr2, fDeleteOld: false);
			WINTRUST_DATA pWVTData = default(WINTRUST_DATA);
			pWVTData.cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>();
			pWVTData.dwUIChoice = 2u;
			pWVTData.fdwRevocationChecks = 0u;
			pWVTData.dwUnionChoice = 1u;
			pWVTData.pFile = intPtr2;
			pWVTData.dwStateAction = 1u;
			// Revocation is not checked and URL retrieval is limited to the cache, so verification
			// makes no network fetches.
			pWVTData.dwProvFlags = 16u | 4096u;
			WINTRUST_DATA pWVTData2 = pWVTData;
			Guid pgActionID = GenericVerifyV2;
			int result = WinVerifyTrust(IntPtr.Zero, ref pgActionID, ref pWVTData2);
			// The close call releases the state data the verify call left in hWVTStateData; it
			// reuses the same struct so that handle is passed back.
			pWVTData2.dwStateAction = 2u;
			WinVerifyTrust(IntPtr.Zero, ref pgActionID, ref pWVTData2);
			// Zero means the signature verified; any other value is the raw HRESULT from the
			// verify call, reinterpreted as unsigned.
			return (uint)result;
		}
		finally
		{
			// Guarded because the allocation may not have happened if an earlier step threw.
			if (intPtr2 != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(intPtr2);
			}
			Marshal.FreeHGlobal(intPtr);
		}
	}
}
