// The player's typed commands, one a line: click NAME, type NAME TEXT, drag NAME DX DY, show, quit. NAME is a
// GameObject's name, the end of its path (Parent/Name, as show prints it when the name alone is not unique; where the
// path is not unique either, a name used by several siblings carries its number among them, from 1: Row[2]/Plus) or a
// button's label text; when several active objects match, the newest (the one drawn on top) is used.
// After each command the player loop runs until the screen has stayed the same for a moment.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class UiCommands
{
    const int StableFrames = 40;
    const double SettleLimitSeconds = 20;
    const int DragSteps = 5;
    const string Usage = "click NAME | type NAME TEXT | drag NAME DX DY | show | quit";

    /// <summary>Reads commands until quit or the end of the input; returns the exit code.</summary>
    public static int Run(TextReader input)
    {
        Settle();
        Console.WriteLine("Commands: " + Usage);
        string line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            Console.WriteLine("> " + line);
            string[] parts = line.Split(' ', 2);
            string rest = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "quit":
                    return 0;
                case "show":
                    Console.Write(Describe());
                    break;
                case "click":
                    Console.WriteLine(Click(rest));
                    Settle();
                    break;
                case "type":
                    string[] args = rest.Split(' ', 2);
                    Console.WriteLine(Type(args[0], args.Length > 1 ? args[1] : ""));
                    Settle();
                    break;
                case "drag":
                    string[] words = rest.Split(' ');
                    if (words.Length >= 3 && float.TryParse(words[^2], NumberStyles.Float, CultureInfo.InvariantCulture, out float dx)
                        && float.TryParse(words[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out float dy))
                    {
                        Console.WriteLine(Drag(string.Join(" ", words[..^2]), dx, dy));
                        Settle();
                    }
                    else
                    {
                        Console.WriteLine("use drag NAME DX DY");
                    }
                    break;
                default:
                    Console.WriteLine("unknown command; use " + Usage);
                    break;
            }
        }
        return 0;
    }

    /// <summary>Clicks the active button named NAME (or labelled NAME); returns what happened.</summary>
    public static string Click(string name) => EngineLoop.Invoke(() =>
    {
        Button button = Newest<Button>(b => Matches(b, name) || LabelOf(b) == name);
        if (button == null) return $"no active button '{name}'";
        if (!button.IsInteractable()) return $"button '{name}' is not interactable";
        button.onClick.Invoke();
        return $"clicked {button.gameObject.name}";
    });

    /// <summary>Types TEXT into the active input field NAME: focus, set the text (value-changed), end the edit.</summary>
    public static string Type(string name, string text) => EngineLoop.Invoke(() =>
    {
        TMP_InputField field = Newest<TMP_InputField>(f => Matches(f, name));
        if (field == null) return $"no active input field '{name}'";
        field.ActivateInputField();
        field.text = text;
        field.DeactivateInputField();
        return $"typed into {name}";
    });

    /// <summary>
    /// Presses at the centre of the active object NAME, moves the pointer by DX, DY screen pixels in a few steps (a frame
    /// each) and lets go. Without layout nothing is known to lie over NAME, so the press lands on it and the events go
    /// where Unity's event system sends them from there: pointer down to the nearest IPointerDownHandler on NAME or
    /// above, begin drag, drag and end drag to the nearest drag handler.
    /// </summary>
    public static string Drag(string name, float dx, float dy)
    {
        GameObject pressed = null, dragged = null;
        PointerEventData data = null;
        string missing = EngineLoop.Invoke(() =>
        {
            RectTransform rt = Newest<RectTransform>(r => Matches(r, name));
            if (rt == null) return $"no active object '{name}'";
            // The stand-in's screen point of the centre: its world x, y, as RectTransformUtility reads it back.
            data = new PointerEventData(EventSystem.current) { position = rt.TransformPoint(rt.rect.center) };
            pressed = HandlerOf<IPointerDownHandler>(rt);
            dragged = HandlerOf<IDragHandler>(rt);
            ExecuteEvents.Execute<IPointerDownHandler>(pressed, data, (h, _) => h.OnPointerDown(data));
            return dragged == null ? $"pressed {name}: nothing there takes a drag" : null;
        });
        if (missing != null) return missing;
        // As a hand drags: a first step of one pixel, where the drag begins (as in Unity, with its first move), then even steps.
        Vector2 total = new Vector2(dx, dy);
        Vector2 first = total.magnitude > 1f ? total / total.magnitude : total;
        for (int i = 0; i <= DragSteps; i++)
        {
            Vector2 step = i == 0 ? first : (total - first) / DragSteps;
            EngineLoop.Invoke(() =>
            {
                data.delta = step;
                data.position += step;
                if (!data.dragging) ExecuteEvents.Execute<IBeginDragHandler>(dragged, data, (h, _) => h.OnBeginDrag(data));
                data.dragging = true;
                ExecuteEvents.Execute<IDragHandler>(dragged, data, (h, _) => h.OnDrag(data));
            });
            EngineLoop.WaitFrames(1);
        }
        EngineLoop.Invoke(() =>
        {
            data.delta = Vector2.zero;
            ExecuteEvents.Execute<IEndDragHandler>(dragged, data, (h, _) => h.OnEndDrag(data));
        });
        return $"dragged {name} by ({dx}, {dy}): drag to {dragged.name}" + (pressed != null ? $", pointer down to {pressed.name}" : "");
    }

    // The object that takes T for a press on t: t or its nearest parent with an active handler (ExecuteEvents.GetEventHandler).
    static GameObject HandlerOf<T>(Transform t) where T : IEventSystemHandler
    {
        for (; t != null; t = t.parent)
        {
            if (t.GetComponents<Component>().Any(c => c is T && (c is not Behaviour b || b.isActiveAndEnabled))) return t.gameObject;
        }
        return null;
    }

    /// <summary>The active UI, one line each: texts, buttons and input fields by name, in hierarchy order.</summary>
    public static string Describe() => EngineLoop.Invoke(() =>
    {
        var sb = new StringBuilder();
        foreach (var root in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.InstanceID).Where(c => c.isRootCanvas))
            Describe(root.transform, sb);
        return sb.ToString();
    });

    static void Describe(Transform t, StringBuilder sb)
    {
        if (!t.gameObject.activeInHierarchy) return;
        var button = t.GetComponent<Button>();
        var field = t.GetComponent<TMP_InputField>();
        var text = t.GetComponent<TMP_Text>();
        if (field != null)
        {
            sb.AppendLine($"input  {ShownName<TMP_InputField>(t)}: {field.text}");
            return;
        }
        TMP_Text label = button != null ? button.GetComponentsInChildren<TMP_Text>().FirstOrDefault() : null;
        if (button != null)
            sb.AppendLine($"button {ShownName<Button>(t)} [{label?.text}]{(button.IsInteractable() ? "" : " (disabled)")}");
        else if (text != null && !string.IsNullOrEmpty(text.text))
            sb.AppendLine($"text   {t.name}: {text.text.Replace("\n", " / ")}");
        for (int i = 0; i < t.childCount; i++)
        {
            Transform child = t.GetChild(i);
            // A button's own label is printed with the button; what sits under the label is listed.
            if (label != null && child == label.transform)
            {
                for (int k = 0; k < child.childCount; k++) Describe(child.GetChild(k), sb);
                continue;
            }
            Describe(child, sb);
        }
    }

    // The shortest of name, path and numbered path that no other active T shares.
    static string ShownName<T>(Transform t) where T : Component
    {
        var others = UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).Where(c => c.gameObject.activeInHierarchy).Select(c => c.transform).ToList();
        if (others.Count(o => o.name == t.name) == 1) return t.name;
        string path = PathOf(t, false);
        return others.Count(o => PathOf(o, false) == path) == 1 ? path : PathOf(t, true);
    }

    // Parent/Name; numbered, a name shared by siblings gets its number among them: Parent/Row[2]/Name.
    static string PathOf(Transform t, bool numbered)
    {
        var names = new List<string>();
        for (; t != null; t = t.parent)
        {
            int same = 0, number = 0;
            for (int i = 0; numbered && t.parent != null && i < t.parent.childCount; i++)
            {
                Transform sibling = t.parent.GetChild(i);
                if (sibling.name != t.name) continue;
                same++;
                if (sibling == t) number = same;
            }
            names.Insert(0, same > 1 ? $"{t.name}[{number}]" : t.name);
        }
        return string.Join("/", names);
    }

    static bool Matches(Component c, string name) =>
        c.gameObject.name == name || (name.Contains('/') && (("/" + PathOf(c.transform, false)).EndsWith("/" + name, StringComparison.Ordinal)
            || ("/" + PathOf(c.transform, true)).EndsWith("/" + name, StringComparison.Ordinal)));

    static string LabelOf(Button b) => b.GetComponentsInChildren<TMP_Text>().FirstOrDefault()?.text;

    static T Newest<T>(Func<T, bool> match) where T : Component =>
        UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.InstanceID).Where(c => c.gameObject.activeInHierarchy && match(c)).LastOrDefault();

    /// <summary>Runs the player loop until the screen has not changed for StableFrames frames (at most SettleLimitSeconds).</summary>
    public static void Settle()
    {
        var started = DateTime.UtcNow;
        string last = Describe();
        int stable = 0;
        while (stable < StableFrames && (DateTime.UtcNow - started).TotalSeconds < SettleLimitSeconds)
        {
            EngineLoop.WaitFrames(5);
            string now = Describe();
            stable = now == last ? stable + 5 : 0;
            last = now;
        }
    }
}
