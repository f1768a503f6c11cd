/*
 * Shows a popup listing the units found by BluetoothManager's scan and connects to the chosen one,
 * or to the first one straight away when autoconnect is on. Update polls the scan list each frame
 * and acts only when its size changes.
 */
using System.Collections.Generic;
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

    private int _devicesShown = 0;

    void Start()
    {
        ContainerBox.SetActive(false);
        // The dropdown options are built from the same address list in the same order, so
        // DevicesList.value is an index into that list.
        OkButton.onClick.AddListener(() =>
        {
            ContainerBox.SetActive(false);
            BluetoothManager.instance.connectToPeripheral(DevicesList.value);
        });
        CancelButton.onClick.AddListener(() =>
        {
            ContainerBox.SetActive(false);
        });
    }

    // Update is called once per frame
    void Update()
	{
        // Shown again only when the scan finds another unit, or after a new scan.
        List<string> addresses = BluetoothManager.instance.devicesAddresses();
        if (addresses.Count == _devicesShown)
        {
            return;
        }
        _devicesShown = addresses.Count;
        if (_devicesShown == 0)
        {
            return;
        }

        // With autoconnect the box is never shown; connectToPeripheral stops the scan, so the list
        // stops growing after this.
        if (AutoconnectToggle.isOn)
        {
            BluetoothManager.instance.connectToPeripheral(0);
            return;
        }
        DevicesList.ClearOptions();
        DevicesList.AddOptions(addresses);
        DeviceCountText.text = _devicesShown.ToString();
        ContainerBox.SetActive(true);
     }

}
