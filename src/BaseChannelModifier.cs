using UnityEngine;

/// <summary>
/// Base of the channel editors: while one of them sends an update, CommManager holds back its
/// resends.
/// </summary>
public class BaseChannelModifier : MonoBehaviour
{
	public static bool updateInProgress = false;
}
