/*
 * Shows a level's block grid as a pixel map in a modal window, either as a seed preview or as a
 * replay of a recorded attempt. The static OpenPreview, OpenMap and OpenReplay calls set state on
 * the instance registered in Awake, load map codes from a recorded run or from MapGen, and open
 * the window, which frees the cursor and restores it on close. Loading sets _dirty, and OnGUI then
 * calls Redraw to rebuild the texture; during a replay, Update advances the playback time and
 * Redraw paints the digs done up to that time. In preview mode, clicks on the map edit a per-seed
 * Route stored in Tracker.Data and saved at once. When enabled, the route's waypoints are also
 * drawn over the game world while the window is closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using UnityEngine.InputSystem;
using SCTCommon;

namespace SCTSpeedrun.UI;


/// <summary>
/// The static Open methods act only on the instance set by Awake and do nothing before one exists.
/// </summary>
internal class MapWindow : MonoBehaviour
{
    /// <summary>
    /// Each map cell is drawn as a 5×5 block of screen pixels, and the map area, click mapping and
    /// ToScreen all use this factor, so they must change together.
    /// </summary>
    private const int Scale = 5;
    /// <summary>
    /// Playback multipliers indexed by _speed (default 2, which is x16); the speed toolbar labels
    /// are built from these values.
    /// </summary>
    private static readonly float[] Speeds = { 1f, 4f, 16f, 64f };

    private static readonly Color EmptyColor = new(0.05f, 0.05f, 0.07f);
    private static readonly Color DugColor = new(0.55f, 0.5f, 0.45f);
    private static readonly Color LockedColor = new(0.18f, 0.15f, 0.14f);
    private static readonly Color CaveColor = new(0.02f, 0.02f, 0.03f);
    /// <summary>
    /// Indexed by MapGen.LayerAt clamped to 0..5, so any layer past the table reuses the last
    /// colour.
    /// </summary>
    private static readonly Color[] LayerColors =
    {
        new(0.42f, 0.32f, 0.24f), new(0.46f, 0.30f, 0.22f), new(0.36f, 0.30f, 0.34f),
        new(0.30f, 0.28f, 0.36f), new(0.26f, 0.22f, 0.30f), new(0.22f, 0.18f, 0.24f)
    };
    /// <summary>
    /// An ore whose resource has no entry here draws magenta on the map and white in the ore
    /// counts.
    /// </summary>
    private static readonly Dictionary<ResourceType, Color> OreColors = new()
    {
        { ResourceType.Coal, new Color(0.10f, 0.10f, 0.10f) },
        { ResourceType.Copper, new Color(0.85f, 0.60f, 0.50f) },
        { ResourceType.Iron, new Color(1.00f, 0.50f, 0.15f) },
        { ResourceType.Silver, new Color(0.95f, 0.95f, 1.00f) },
        { ResourceType.Gold, new Color(1.00f, 0.85f, 0.20f) },
        { ResourceType.Diamond, new Color(0.50f, 1.00f, 1.00f) },
        { ResourceType.Amethyst, new Color(0.75f, 0.40f, 1.00f) },
        { ResourceType.Pink_Diamond, new Color(1.00f, 0.40f, 0.80f) },
        { ResourceType.Ruby, new Color(1.00f, 0.20f, 0.40f) }
    };

    private static MapWindow? _instance;
    private bool _open;
    /// <summary>
    /// Cursor state captured when the window opens and put back when it closes.
    /// </summary>
    private bool _previousCursorVisible;
    private CursorLockMode _previousLockState;

    private SctWindow? _window;
    private string _seedText = "";
    private int _runIndex = 1;
    /// <summary>
    /// When set, _seedText is parsed as the map seed itself instead of being combined with
    /// _runIndex through Seeds.
    /// </summary>
    private bool _directSeed;

    private Texture2D? _texture;
    private GUIStyle? _mapStyle, _dotStyle, _labelStyle;
    private Color[]? _pixels;
    private int _mapSeed;
    /// <summary>
    /// One byte per cell at index x + y * MapWidth; Redraw copies them straight into texture
    /// pixels, whose first row Unity shows at the bottom.
    /// </summary>
    private byte[]? _codes;
    /// <summary>
    /// Status text shown in the side panel, and in place of the map when there are no codes.
    /// </summary>
    private string? _source;

    /// <summary>
    /// Native-pointer constructor that Il2CppInterop uses to wrap the injected component.
    /// </summary>
    public MapWindow(IntPtr ptr) : base(ptr) { }

    private void Awake() => _instance = this;

    public static bool IsOpen => _instance != null && _instance._open;

    /// <summary>
    /// Clearing _replay makes Draw show preview controls; the run index is floored at 1, so 0 or -3
    /// become 1.
    /// </summary>
    public static void OpenPreview(string seedText, int runIndex)
    {
        if (_instance == null) return;
        _instance._replay = null;
        _instance._seedText = seedText ?? "";
        _instance._runIndex = Math.Max(1, runIndex);
        _instance._directSeed = false;
        _instance.LoadPreview();
        _instance.SetOpen(true);
    }

    public static void OpenMap(int mapSeed)
    {
        if (_instance == null) return;
        _instance._replay = null;
        // The seed is stored as decimal text so LoadPreview's TryParse reads it back in direct
        // mode; _runIndex is left as it was.
        _instance._seedText = mapSeed.ToString();
        _instance._directSeed = true;
        _instance.LoadPreview();
        _instance.SetOpen(true);
    }


    public static void OpenReplay(Attempt attempt, int runIndex = 0)
    {
        if (_instance == null || attempt == null || attempt.runs.Count == 0) return;
        _instance._replay = attempt;
        // Out-of-range indices are clamped, e.g. index 5 on an attempt with 3 runs loads run 2.
        _instance.LoadReplayRun(Mathf.Clamp(runIndex, 0, attempt.runs.Count - 1));
        _instance.SetOpen(true);
    }

    private void SetOpen(bool open)
    {
        // Returning on an unchanged state keeps a second open from overwriting the saved cursor
        // state with the already freed cursor.
        if (open == _open) return;
        _open = open;
        if (open)
        {
            _previousCursorVisible = Cursor.visible;
            _previousLockState = Cursor.lockState;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }
        else
        {
            Cursor.visible = _previousCursorVisible;
            Cursor.lockState = _previousLockState;
            _playing = false;
        }
    }

    private void Update()
    {
        if (!_open) return;
        var keyboard = Keyboard.current;
        // Escape is ignored while a text field has focus, so typing cannot close the window.
        if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame && !SctLayout.IsTyping) SetOpen(false);

        if (_replay != null && _playing)
        {
            // Unscaled time keeps playback moving when the game's time scale is changed; at x16 a
            // 1/60 s frame advances about 0.27 s.
            _time += Time.unscaledDeltaTime * Speeds[_speed];
            if (_time >= _duration) { _time = _duration; _playing = false; }
            // Marked dirty every playing frame so Redraw paints digs that have become due.
            _dirty = true;
        }
    }

    // ---------------------------------------------------------------- loading

    [HideFromIl2Cpp]
    private void LoadPreview()
    {
        // Cleared first so an empty or failed seed never leaves the previous map on screen.
        _codes = null;
        _source = null;
        if (string.IsNullOrWhiteSpace(_seedText))
        {
            _source = "Saisis une graine.";
            _dirty = true;
            return;
        }

        // Direct mode applies only if the text parses as an int; otherwise the seed is derived
        // from the text and run index even with the toggle on.
        _mapSeed = _directSeed && int.TryParse(_seedText.Trim(), out var direct)
            ? direct
            : Seeds.ForRun(Seeds.FromText(_seedText), _runIndex);

        // A map recorded from a played run is preferred over generation, since it is what was
        // actually played.
        var played = PlayedMap(_mapSeed);
        _codes = MapCodec.Decode(played?.map);
        if (_codes != null)
        {
            _source = "Carte réelle enregistrée (déjà jouée).";
        }
        else
        {
            _codes = MapGen.Generate(_mapSeed);
            // If generation fails, _codes stays null and only MapGen's status is shown.
            _source = _codes != null ? "Carte générée. " + MapGen.StatusText : MapGen.StatusText;
        }

        _dirty = true;
    }

    /// <summary>
    /// Takes the first run in any attempt with this seed that has a non-empty recorded map.
    /// </summary>
    private static RunRecord? PlayedMap(int seed) =>
        Tracker.Data.attempts.SelectMany(a => a.runs).FirstOrDefault(r => r.seed == seed && !string.IsNullOrEmpty(r.map));

    [HideFromIl2Cpp]
    private void LoadReplayRun(int index)
    {
        _replayRun = index;
        var run = _replay!.runs[index];
        _mapSeed = run.seed;
        var recorded = MapCodec.Decode(run.map);
        // Falls back to the generator when the run has no decodable map.
        _codes = recorded ?? MapGen.Generate(run.seed);
        _source = recorded != null ? "Carte réelle enregistrée."
                                   : _codes != null ? "Carte générée (run sans carte enregistrée)."
                                                    : MapGen.StatusText;

        _path = GhostCodec.Decode(run.ghost);
        // Sorted by time because Redraw applies digs as a growing prefix of this list.
        _digs = DigCodec.Decode(run.digs).OrderBy(d => d.Time).ToList();

        // Ghost samples are GhostCodec.Interval (0.1 s) apart. For example, 300 samples last 30 s,
        // and the last dig can extend the duration further.
        var pathDuration = _path.Count * GhostCodec.Interval;
        // E.g. a 30 s path with a last dig at 31.2 s gives a 31.2 s duration.
        _duration = Mathf.Max(pathDuration, _digs.Count > 0 ? _digs[^1].Time : 0);
        _time = 0;
        // -1 forces Redraw to repaint the base map before applying digs.
        _appliedDigs = -1;
        // Playback starts automatically only if there is something to play.
        _playing = _duration > 0;
        _dirty = true;
    }

    /// <summary>
    /// Only the first route with a matching seed is ever drawn or edited.
    /// </summary>
    [HideFromIl2Cpp]
    private Route? RouteFor(int seed) => Tracker.Data.routes.FirstOrDefault(r => r.seed == seed);

    // ---------------------------------------------------------------- drawing

    private static Color ColorOf(byte code, int x, int y)
    {
        // Ore codes are checked before the switch; Palette.Ore receives the resource and its base
        // colour.
        if (MapCodes.IsOre(code)) return OreColors.TryGetValue(MapCodes.Resource(code), out var ore) ? Palette.Ore(MapCodes.Resource(code), ore) : Color.magenta;
        return code switch
        {
            MapCodes.Empty => EmptyColor,
            MapCodes.Locked => LockedColor,
            MapCodes.Cave => CaveColor,
            _ => LayerColors[Mathf.Clamp(MapGen.LayerAt(x, y), 0, LayerColors.Length - 1)]
        };
    }

    /// <summary>
    /// Rebuilds the texture only on a size change; the old _mapStyle points at the old texture and
    /// the new pixel buffer is blank, so both are reset to force a full repaint.
    /// </summary>
    private void EnsureTexture(int w, int h)
    {
        if (_texture != null && _texture.width == w && _texture.height == h) return;
        _texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        // Keeps the texture out of the hierarchy, out of saves and out of unused-asset unloading.
        _texture.hideFlags = HideFlags.HideAndDontSave;
        _pixels = new Color[w * h];
        _mapStyle = null;
        _appliedDigs = -1;
    }

    private void Redraw()
    {
        // Cleared before the checks so invalid codes do not trigger another attempt every frame.
        _dirty = false;
        var width = Const.MapWidth;
        var height = Const.MapHeight;
        // Codes of the wrong length are skipped, leaving the texture as it was.
        if (_codes == null || _codes.Length != width * height) return;
        EnsureTexture(width, height);

        // Digs only add on top of the base map, so going back in time needs a full repaint. E.g.
        // with 10 digs applied, the tenth at 12 s, scrubbing to 5 s repaints the base and
        // reapplies only digs up to 5 s; moving forward just appends.
        if (_replay == null || _appliedDigs < 0 || (_appliedDigs > 0 && _digs[_appliedDigs - 1].Time > _time))
        {
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    _pixels![x + y * width] = ColorOf(_codes[x + y * width], x, y);
            _appliedDigs = 0;
        }

        if (_replay != null)
        {
            // _appliedDigs counts how many sorted digs are already painted, so each is applied at
            // most once per repaint.
            while (_appliedDigs < _digs.Count && _digs[_appliedDigs].Time <= _time)
            {
                var dig = _digs[_appliedDigs++];
                // Only the upper bounds are checked before writing the pixel.
                if (dig.X < width && dig.Y < height) _pixels![dig.X + dig.Y * width] = DugColor;
            }
        }

        _texture.SetPixels(_pixels);
        // Uploads the pixel buffer to the GPU without building mipmaps.
        _texture.Apply(updateMipmaps: false);
    }

    private void OnGUI()
    {
        // The in-game route overlay is drawn every GUI pass, even while the window is closed.
        DrawRouteInGame();
        if (!_open) return;
        if (_dirty) Redraw();
        // Created once at first open, centred as 820×600 on the screen size at that moment; the
        // title lambda follows the current mode.
        _window ??= new SctWindow(378803, new Rect((Screen.width - 820) / 2f, (Screen.height - 600) / 2f, 820, 600),
            () => _replay != null ? "Replay de la tentative" : "Aperçu de carte", Draw);
        _window.OnGUI();
    }

    [HideFromIl2Cpp]
    private void Draw(SctLayout ui)
    {
        ui.BeginHorizontal();
        // The left column is 4 px wider than the map area.
        ui.BeginColumn(Const.MapWidth * Scale + 4);

        var rect = ui.Area(Const.MapWidth * Scale, Const.MapHeight * Scale);
        DrawMap(ui, rect);

        ui.EndColumn();
        ui.BeginColumn();

        if (_replay != null) DrawReplayControls(ui);
        else DrawPreviewControls(ui);

        ui.Space(6);
        if (ui.Button("Fermer  (Échap)")) SetOpen(false);
        ui.EndColumn();
        ui.EndHorizontal();
    }

    [HideFromIl2Cpp]
    private void DrawMap(SctLayout ui, Rect rect)
    {
        if (_codes == null || _texture == null)
        {
            GUI.Box(rect, _source ?? "", SctGui.RichBox);
            return;
        }

        // Styles are built lazily once a texture exists; EnsureTexture nulls _mapStyle when the
        // texture is replaced.
        _mapStyle ??= SctGui.TextureStyle(_texture);
        _dotStyle ??= SctGui.TextureStyle(Texture2D.whiteTexture);
        SctGui.DrawTexture(rect, _mapStyle);

        var route = RouteFor(_mapSeed);
        if (route != null) DrawRoute(rect, route);

        if (_replay != null)
        {
            DrawCat(rect);
            return;
        }

        // Preview only: left click adds a waypoint, right click removes the last pair.
        if (ui.AreaClick(rect, out var mouse, out var button))
        {
            // The first click on a seed without a route creates and registers one. Waypoints are
            // stored flat as x, y pairs in cell coordinates.
            if (route == null)
            {
                route = new Route { seed = _mapSeed };
                Tracker.Data.routes.Add(route);
            }
            if (button == 1)
            {
                if (route.points.Count >= 2) route.points.RemoveRange(route.points.Count - 2, 2);
            }
            else
            {
                // The click position is local to the map area with y pointing down. E.g. mouse
                // (101, 12) gives x = 20 and y = MapHeight - 1 - 2; clamping keeps edge clicks on
                // the grid.
                route.points.Add(Mathf.Clamp((int)(mouse.x / Scale), 0, Const.MapWidth - 1));
                route.points.Add(Mathf.Clamp(Const.MapHeight - 1 - (int)(mouse.y / Scale), 0, Const.MapHeight - 1));
            }
            Tracker.Save();
        }
    }

    /// <summary>
    /// Inverse of the click mapping: map y grows upward, GUI y downward, so y is flipped. Callers
    /// add 0.5 to hit a cell's centre.
    /// </summary>
    private static Vector2 ToScreen(Rect rect, float x, float y) =>
        new(rect.x + x * Scale, rect.y + (Const.MapHeight - y) * Scale);

    [HideFromIl2Cpp]
    private void DrawRoute(Rect rect, Route route)
    {
        var previous = GUI.color;
        GUI.color = Palette.Accent(new Color(0.3f, 1f, 0.5f, 0.9f));
        // Walks x, y pairs; an odd trailing value is ignored.
        for (var i = 0; i + 1 < route.points.Count; i += 2)
        {
            var a = ToScreen(rect, route.points[i] + 0.5f, route.points[i + 1] + 0.5f);
            if (i + 3 < route.points.Count)
            {
                var b = ToScreen(rect, route.points[i + 2] + 0.5f, route.points[i + 3] + 0.5f);
                // Dots are spaced at most 4 px apart (Scale * 0.8); e.g. a 20 px segment gives 5
                // steps and 4 intermediate dots.
                var steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / (Scale * 0.8f)));
                for (var s = 1; s < steps; s++)
                {
                    var p = Vector2.Lerp(a, b, s / (float)steps);
                    SctGui.DrawTexture(new Rect(p.x - 1, p.y - 1, 2, 2), _dotStyle);
                }
            }
            // Each waypoint is a 6 px square centred on its cell, labelled with its 1-based
            // number.
            SctGui.DrawTexture(new Rect(a.x - Scale * 0.6f, a.y - Scale * 0.6f, Scale * 1.2f, Scale * 1.2f), _dotStyle);
            GUI.Label(new Rect(a.x + 4, a.y - 10, 30, 20), (i / 2 + 1).ToString(), LabelStyle);
        }
        GUI.color = previous;
    }

    [HideFromIl2Cpp]
    private void DrawCat(Rect rect)
    {
        if (_path == null || _path.Count == 0) return;
        // Time in sample units, e.g. 2.35 s / 0.1 = 23.5 puts the dot halfway between samples 23
        // and 24. Past the end, idx and next both clamp to the last sample, and Lerp clamps its
        // factor, so the dot stays there.
        var position = _time / GhostCodec.Interval;
        var idx = Mathf.Clamp(Mathf.FloorToInt(position), 0, _path.Count - 1);
        var next = Mathf.Min(idx + 1, _path.Count - 1);
        // Ghost positions are used as map coordinates directly, without a half-cell offset.
        var world = Vector2.Lerp(_path[idx], _path[next], position - idx);
        var point = ToScreen(rect, world.x, world.y);

        var previous = GUI.color;
        GUI.color = Color.white;
        SctGui.DrawTexture(new Rect(point.x - 4, point.y - 4, 8, 8), _dotStyle);
        GUI.color = previous;
    }

    /// <summary>
    /// Built on first use and shared by the map labels and the in-game overlay.
    /// </summary>
    private GUIStyle LabelStyle
    {
        get
        {
            if (_labelStyle == null)
            {
                _labelStyle = new GUIStyle { fontSize = 11, richText = true };
                _labelStyle.normal.textColor = Color.white;
            }
            return _labelStyle;
        }
    }

    [HideFromIl2Cpp]
    private void DrawPreviewControls(SctLayout ui)
    {
        ui.Label("<b>Graine</b>");
        var seed = ui.TextField(_seedText, 40);
        // Every keystroke reloads the preview.
        if (seed != _seedText) { _seedText = seed; LoadPreview(); }
        var direct = ui.Toggle(_directSeed, " Graine de carte (celle d'une run dans F4)");
        if (direct != _directSeed) { _directSeed = direct; LoadPreview(); }

        if (!_directSeed)
        {
            ui.BeginHorizontal();
            ui.Label($"Run n° {_runIndex}", 90);
            // The run number cannot go below 1.
            if (ui.Button("-", 30) && _runIndex > 1) { _runIndex--; LoadPreview(); }
            if (ui.Button("+", 30)) { _runIndex++; LoadPreview(); }
            ui.EndHorizontal();
            ui.Label("<color=#AEB8C8>Run 1 = première run après l'introduction.</color>");
        }

        ui.Label($"<color=#AEB8C8>Graine de carte : {_mapSeed}</color>");
        ui.Label(WrapSource());

        ui.Space(6);
        DrawOreCounts(ui);

        ui.Space(6);
        var route = RouteFor(_mapSeed);
        ui.Label($"<b>Itinéraire</b>  ({(route == null ? 0 : route.points.Count / 2)} point(s))");
        ui.Label("<color=#AEB8C8>Clic gauche : ajouter un point\nClic droit : retirer le dernier</color>");
        if (route != null && ui.Button("Effacer l'itinéraire"))
        {
            // Removing the route makes RouteFor return null on the next frame, which hides this
            // button.
            Tracker.Data.routes.Remove(route);
            Tracker.Save();
        }

        var show = ui.Toggle(Plugin.ShowRoute.Value, " Afficher l'itinéraire en jeu");
        // The config value is written only when the toggle actually changes.
        if (show != Plugin.ShowRoute.Value) Plugin.ShowRoute.Value = show;
    }

    // -------- replay

    private Attempt? _replay;
    private int _replayRun;
    private List<Vector2>? _path;
    private List<Dig>? _digs;
    private float _time, _duration;
    private bool _playing;
    /// <summary>
    /// Index into Speeds, set by the speed toolbar.
    /// </summary>
    private int _speed = 2;
    /// <summary>
    /// -1 means Redraw must repaint the base map before applying digs.
    /// </summary>
    private int _appliedDigs = -1;
    private bool _dirty;

    [HideFromIl2Cpp]
    private void DrawReplayControls(SctLayout ui)
    {
        var attempt = _replay!;
        var run = attempt.runs[_replayRun];

        ui.Label($"<b>{attempt.startedAt}</b>  {attempt.Category}");
        ui.Label((string.IsNullOrEmpty(attempt.player) ? "" : attempt.player + "  ") + $"{attempt.Status}  {Format.Time(attempt.Total(Plugin.PrimaryTiming.Value))}");

        ui.BeginHorizontal();
        // Switching runs reloads the path and digs and restarts playback from 0.
        if (ui.Button("<", 30) && _replayRun > 0) LoadReplayRun(_replayRun - 1);
        ui.Label($"Run #{run.index}  ({_replayRun + 1}/{attempt.runs.Count})", 150);
        if (ui.Button(">", 30) && _replayRun < attempt.runs.Count - 1) LoadReplayRun(_replayRun + 1);
        ui.EndHorizontal();

        ui.Label($"Palier {run.tier}, niveau {run.level}, score {(run.scored ? run.score.ToString() : "-")}");

        ui.Space(4);
        ui.Label($"<size=18><b>{Format.Time(_time)}</b></size> / {Format.Time(_duration)}");
        // The upper bound is at least 0.1, so a zero-length replay still gets a valid slider
        // range.
        var scrub = ui.Slider(_time, 0, Mathf.Max(0.1f, _duration));
        // The small threshold keeps float noise from counting as a scrub.
        if (Mathf.Abs(scrub - _time) > 0.01f) { _time = scrub; _dirty = true; }

        ui.BeginHorizontal();
        // Pressing play at the end restarts from 0 instead of stopping at once.
        if (ui.Button(_playing ? "Pause" : "Lecture", 80)) { if (!_playing && _time >= _duration) _time = 0; _playing = !_playing; }
        if (ui.Button("Début", 60)) { _time = 0; _dirty = true; }
        ui.EndHorizontal();

        _speed = ui.Toolbar(_speed, Speeds.Select(s => "x" + s).ToArray());

        ui.Space(4);
        if (_path!.Count == 0) ui.Label($"<color=#{Palette.WarningHex("ffcc66")}>Pas de trajet enregistré pour cette run.</color>");
        if (_digs!.Count == 0) ui.Label($"<color=#{Palette.WarningHex("ffcc66")}>Pas de fouilles enregistrées (runs jouées avant le replay).</color>");
        else ui.Label($"Blocs creusés : {Mathf.Max(0, _appliedDigs)} / {_digs.Count}");
        ui.Label(WrapSource());
    }

    [HideFromIl2Cpp]
    private void DrawOreCounts(SctLayout ui)
    {
        if (_codes == null) return;
        ui.Label("<b>Minerais de la carte</b>");
        var counts = new Dictionary<ResourceType, int>();
        foreach (var code in _codes)
            if (MapCodes.IsOre(code))
            {
                var resource = MapCodes.Resource(code);
                counts[resource] = counts.TryGetValue(resource, out var c) ? c + 1 : 1;
            }
        // Ores are listed by the game's resource value, highest first; unknown values count as 0.
        foreach (var pair in counts.OrderByDescending(p => GameValue(p.Key)))
        {
            var hex = Hex(Palette.Ore(pair.Key, OreColors.TryGetValue(pair.Key, out var c) ? c : Color.white));
            ui.Label($"<color=#{hex}>■</color> {pair.Key} x{pair.Value}");
        }
    }

    /// <summary>
    /// Uppercase RRGGBB with alpha dropped, e.g. Color.white gives FFFFFF.
    /// </summary>
    private static string Hex(Color c) =>
        $"{Mathf.RoundToInt(c.r * 255):X2}{Mathf.RoundToInt(c.g * 255):X2}{Mathf.RoundToInt(c.b * 255):X2}";

    /// <summary>
    /// Any exception or missing key gives 0, which sorts that ore last.
    /// </summary>
    private static int GameValue(ResourceType type)
    {
        try
        {
            var values = ComputerManager.ResourceValues;
            return values != null && values.ContainsKey(type) ? values[type] : 0;
        }
        catch (Exception) { return 0; }
    }

    [HideFromIl2Cpp]
    private string WrapSource()
    {
        // Greedy wrap at 38 characters, e.g. a 35-character line plus a 5-character word breaks
        // first. A longer word goes on its own line unsplit.
        if (string.IsNullOrEmpty(_source)) return "";
        var lines = new List<string>();
        var line = "";
        foreach (var word in _source.Split(' '))
        {
            if (line.Length + word.Length > 38 && line.Length > 0) { lines.Add(line); line = ""; }
            line += (line.Length > 0 ? " " : "") + word;
        }
        lines.Add(line);
        return "<color=#AEB8C8>" + string.Join("\n", lines) + "</color>";
    }

    private void DrawRouteInGame()
    {
        if (!Plugin.ShowRoute.Value) return;
        if (Vanilla.Active) return;
        // Hidden while the window is open, when any needed game object is missing, and after the
        // run has ended.
        if (_open || Camera.main == null || BlockManager.Instance == null ||
            Game.Instance == null || Game.Instance._runEnded) return;

        // The route is chosen by the level's current seed.
        var route = RouteFor(BlockManager.Instance._seed);
        if (route == null || route.points.Count < 2) return;

        _dotStyle ??= SctGui.TextureStyle(Texture2D.whiteTexture);
        var previous = GUI.color;
        GUI.color = Palette.Accent(new Color(0.3f, 1f, 0.5f, 0.8f));
        for (var i = 0; i + 1 < route.points.Count; i += 2)
        {
            // Route cells map directly to world units; the 0.5 offset centres each dot on its
            // block.
            var world = new Vector3(route.points[i] + 0.5f, route.points[i + 1] + 0.5f, 0f);
            var screen = Camera.main.WorldToScreenPoint(world);
            // Points behind the camera (negative z) or off screen are skipped.
            if (screen.z < 0 || screen.x < 0 || screen.y < 0 || screen.x > Screen.width || screen.y > Screen.height) continue;
            // Screen coordinates have y up and GUI coordinates y down, so y is flipped.
            var y = Screen.height - screen.y;
            SctGui.DrawTexture(new Rect(screen.x - 4, y - 4, 8, 8), _dotStyle);
            GUI.Label(new Rect(screen.x + 6, y - 10, 30, 20), (i / 2 + 1).ToString(), LabelStyle);
        }
        GUI.color = previous;
    }
}
