/*
 * Shows on its Text component the build time taken from the executing assembly's version,
 * formatted with the DateTime format string in format.
 */
using System;
using System.Reflection;

using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Text))]

public class BuildDate : MonoBehaviour
{
    [Tooltip("Date/time format.")]
    public string format = "g";
   
    private void Start()
    {
        GetComponent<Text>().text = ToString(format);
    }

    public static Version Version()
    {
        return Assembly.GetExecutingAssembly().GetName().Version;
    }
    
    public static DateTime Date()
    {
        var version = Version();
        var start = new DateTime(2000, 1, 1, 0, 0, 0);
        // Build counts days and Revision counts two-second steps from the start; Build 3 with
        // Revision 1800 gives three days plus 3600 seconds.
        var span = new TimeSpan(version.Build, 0, 0, version.Revision * 2);
        return start.Add(span);
    }
    
    public static string ToString(string format = null)
    {
        return Date().ToString(format);
    }

}
