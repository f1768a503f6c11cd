using UnityEngine;
using UnityEngine.UI;

public class BluetoothDeviceList : MonoBehaviour 
{
    public Dropdown DevicesList;
    public Button OkButton;
    public Button CancelButton;
    public Text DeviceCountText;
    public GameObject ContainerBox;
    public Toggle AutoconnectToggle;

    public MessageBox messageBoxPrefab;

    void Start()
    {
    }

    // Update is called once per frame
    void Update()
	{
     }

}
