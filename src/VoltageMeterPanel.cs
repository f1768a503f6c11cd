/*
 * Empty component whose GameObject ViewSelectorPanel shows or hides as a panel.
 */
using UnityEngine;

public class VoltageMeterPanel : MonoBehaviour
{
}
