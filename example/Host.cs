// The host's frame loop and the typed commands that stand in for taps.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

public static class Host
{
    /// <summary>
    /// Starts when the class is first used, and lastFrame begins at 0, so the first Frame gets all
    /// the time since then as its delta.
    /// </summary>
    static readonly Stopwatch clock = Stopwatch.StartNew();
    static double lastFrame;

    /// <summary>How `wait` lets time pass: frames in real time, unless a caller sets another way.</summary>
    public static Action<float> wait = seconds =>
    {
        // Frames run back to back until the real clock passes end. Each Frame sleeps 15 ms, so
        // wait(1) runs at most about 66 frames, and fewer when frames are slow.
        double end = clock.Elapsed.TotalSeconds + seconds;
        while (clock.Elapsed.TotalSeconds < end) Frame();
    };

    public static void Frame()
    {
        // Each delta is the real time since the previous Frame, sleep included, so the engine's
        // Time follows the wall clock.
        double now = clock.Elapsed.TotalSeconds;
        Engine.RunFrame((float)(now - lastFrame));
        lastFrame = now;
        Thread.Sleep(15);
    }

    /// <summary>Runs one typed command; false once it is `quit`.</summary>
    public static bool Execute(string line, TextWriter output)
    {
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        // The second word is looked up for every command, wait included. Find sees only active
        // objects, so a hidden or missing target is null, and using it throws, which is caught
        // below.
        var target = words.Length > 1 ? GameObject.Find(words[1]) : null;
        try
        {
            switch (words[0])
            {
                case "click": target.GetComponent<Button>().onClick.Invoke(); break;
                case "pick": target.GetComponent<Dropdown>().value = int.Parse(words[2]); break;
                case "toggle": var toggle = target.GetComponent<Toggle>(); toggle.isOn = !toggle.isOn; break;
                // Invariant culture makes "0.5" parse the same under any locale. int.Parse above
                // uses the current culture.
                case "wait": wait(float.Parse(words[1], CultureInfo.InvariantCulture)); break;
                case "show": Show(GameObject.Find("Canvas").transform, 0, output); break;
                // Quit only runs the OnApplicationQuit handlers. Returning false is what ends the
                // caller's command loop.
                case "quit": Application.Quit(); return false;
                default: output.WriteLine("unknown command: " + words[0]); break;
            }
        }
        catch (Exception e) when (e is NullReferenceException || e is IndexOutOfRangeException || e is FormatException)
        {
            // FormatException gives "not a number", and a missing word gives "a name or number is
            // missing". Any other null is blamed on the target: "click Foo" with no active Foo, or
            // with a Foo that has no Button, prints "cannot click Foo: no active Foo to click".
            output.WriteLine("cannot " + line.Trim() + ": " + (e is FormatException ? "not a number" : e is IndexOutOfRangeException || words.Length < 2 ? "a name or number is missing" : "no active " + words[1] + " to " + words[0]));
        }
        return true;
    }

    /// <summary>What the screen would show: active objects only, bars a line per container.</summary>
    static void Show(Transform t, int depth, TextWriter output)
    {
        var go = t.gameObject;
        if (!go.activeSelf) return;
        string line = new string(' ', 2 * depth) + go.name;
        // A container row with a HorizontalLayoutGroup prints the rounded preferredHeight of every
        // active LayoutElement under it on one line, and lists none of its children.
        var bars = t.GetComponentsInChildren<LayoutElement>();
        if (go.GetComponent<HorizontalLayoutGroup>() != null)
        {
            output.WriteLine(line + ": bars " + string.Join(" ", bars.Select(b => Math.Round(b.preferredHeight))));
            return;
        }
        if (go.GetComponent<Text>() is Text text) line += ": \"" + text.text + "\"";
        if (go.GetComponent<Dropdown>() is Dropdown dropdown) line += ": [" + dropdown.captionText.text + "]";
        if (go.GetComponent<Toggle>() is Toggle toggle) line += toggle.isOn ? ": on" : ": off";
        if (go.GetComponent<Image>() is Image image)
            line += (image.sprite != null ? " sprite=" + image.sprite.name : "") + (image.color == StaticVars.UI_BLUE ? " (selected)" : "");
        output.WriteLine(line);
        // A dropdown's children are not listed, since its caption already shows in brackets.
        if (go.GetComponent<Dropdown>() == null)
            foreach (Transform child in t) Show(child, depth + 1, output);
    }
}
