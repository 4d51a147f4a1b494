/*
 * Holds the login notification definitions keyed by GUID, loaded from a JSON resource through Init
 * with versioning enabled. Get returns a definition, or logs an error and returns null, so callers
 * must check the result. PostProcess computes a CRC32 over the instance, logs the count and
 * checksum, and passes both to GameDatabase.Backup.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
public class LoginNotificationDatabase : MTSingleton<LoginNotificationDatabase>, ISingleton
{
	// runtime constants
	[OmitFromChecksum] const string filename = "LoginNotificationDb";
	
	// checksums
	[OmitFromChecksum, NonSerialized] public uint checksum;
	
	// exposed assets
	public Dictionary<GUID,LoginNotificationData>  byguid = new Dictionary<GUID, LoginNotificationData>();

	public ISingleton Init()
	{
		return LoadFromResource();
	}
	
	public static LoginNotificationDatabase LoadFromResource()
	{
		return Json.FromJsonResouceFile<LoginNotificationDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
	}

	public LoginNotificationData Get(GUID guid)
	{
		if (byguid.TryGetValue(guid, out var data))
		{
			return data;
		}
		
		XDebug.LogError("LoginNotificationDatabase: GUID[{0:X}] not found.", guid.value);
		
		return null;
	}

	#region Internal

	void PostProcess()
	{
		checksum = CRC32.AddObject(this);
		XDebug.Log("LoginNotificationDatabase count: {0}   crc: {1:x}", byguid.Count, checksum);
		
		GameDatabase.Backup(this, filename, checksum);
	}
	#endregion
}
}
