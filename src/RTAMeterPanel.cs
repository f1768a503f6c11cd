using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Placeholder component; the view selector toggles its GameObject active.
/// </summary>
public class RTAMeterPanel : MonoBehaviour
{
	// Use this for initialization
	void Start ()
	{
		
	}
	
	// Update is called once per frame
	void Update ()
	{
		
	}
}
