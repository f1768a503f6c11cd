using UnityEngine;

/// <summary>
/// Placeholder component; the view selector toggles its GameObject active.
/// </summary>
public class SPLMeterPanel : MonoBehaviour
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
