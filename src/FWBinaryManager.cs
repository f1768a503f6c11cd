using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Sends the firmware binary at firmwarePath to the unit once the user accepts the update that
/// CommManager offers.
/// </summary>
public class FWBinaryManager : MonoBehaviour
{
	public enum UpdateState
	{
		idle,
		sendUpdateCmd
	}

	public static string firmwarePath = "";
	public static UpdateState state = UpdateState.idle;

	void Update()
	{
		if (state == UpdateState.sendUpdateCmd)
		{
			// One frame: the update command, then the bytes of the binary.
			List<byte> data = new List<byte>() { StaticVars.CMD_APP_UPDATE_FIRMWARE };
			data.AddRange(File.ReadAllBytes(firmwarePath));
			CommManager.sendDataToHardware(data.ToArray());
			state = UpdateState.idle;
		}
	}
}
