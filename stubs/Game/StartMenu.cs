// Stand-in for the game's menu (Assembly-CSharp): StartMenu builds its pages of pointer buttons
// (the title page, the settings page, the recovery page and the quit confirmation), each button a
// GoPointerButton with a TextMesh label child, and switches pages on clicks and on the menu key.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum StartMenuButtonType
{
    Continue,
    NewGame,
    Settings,
    Quit,
    Resume,
    Back,
    Recovery,
    Recover,
    ConfirmQuit,
}

/// <summary>A button on a menu page: clicking it hands its type to StartMenu.ButtonClick.</summary>
public class StartMenuButton : GoPointerButton
{
    public StartMenuButtonType type;
    public StartMenu menu;

    public override void OnActivate()
    {
        if (!unclickable) menu.ButtonClick(type);
    }
}

/// <summary>
/// The pages are children of the menu: "start UI" (Continue, New Game, Settings, Quit), "settings
/// UI" (a parchment "bg (1)" with its title, a control toggle, Back, and Resume/Recovery/Quit in
/// play), "recovery UI" (parchment "bg (1)", body "text", "button recover", "button
/// back") and "confirm quit UI". A page that opens grows to full size by the next frame's
/// LateUpdate; animsPlaying counts the pages still growing. In play the menu key (Esc, F10,
/// joystick button 6) opens the settings page in front of the player and pauses the world, and
/// closes it again.
/// </summary>
public class StartMenu : MonoBehaviour
{
    private const float RowStep = 0.25f;

    private GameObject startUI;
    private GameObject settingsUI;
    private GameObject recoveryUI;
    private GameObject confirmQuitUI;
    private int animsPlaying;

    /// <summary>The pages opening, with the frame each began in.</summary>
    private readonly List<KeyValuePair<GameObject, int>> _anims = new List<KeyValuePair<GameObject, int>>();
    private bool _openInGame;

    private Material _buttonMaterial;
    private Material _parchmentMaterial;
    private Material _textMaterial;
    private Font _titleFont;
    private Font _textFont;

    private void Awake()
    {
        Shader standard = Shader.Find("Standard");
        _buttonMaterial = new Material(standard) { name = "menu button", color = new Color(0.62f, 0.5f, 0.36f) };
        _parchmentMaterial = new Material(standard) { name = "parchment", color = new Color(0.5f, 0.45f, 0.4f) };
        _textMaterial = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material", color = Color.white };
        _titleFont = Font.CreateDynamicFontFromOSFont("Georgia", 64);
        _textFont = Font.CreateDynamicFontFromOSFont("Times New Roman", 32);

        startUI = AddPage("start UI", true);
        AddButton(startUI, "button continue", "Continue", StartMenuButtonType.Continue, 0f);
        AddButton(startUI, "button new game", "New Game", StartMenuButtonType.NewGame, -RowStep);
        AddButton(startUI, "button settings", "Settings", StartMenuButtonType.Settings, -2f * RowStep);
        AddButton(startUI, "button quit", "Quit", StartMenuButtonType.Quit, -3f * RowStep);

        settingsUI = AddPage("settings UI", false);
        AddBackground(settingsUI, "Settings");
        AddToggle(settingsUI, "toggle invert mouse", "Invert Mouse", 0.8f);
        AddButton(settingsUI, "button resume", "Resume", StartMenuButtonType.Resume, 0.3f);
        AddButton(settingsUI, "button recovery", "Recovery", StartMenuButtonType.Recovery, 0.3f - RowStep);
        AddButton(settingsUI, "button quit", "Quit Game", StartMenuButtonType.Quit, 0.3f - 2f * RowStep);
        AddButton(settingsUI, "button back", "Back", StartMenuButtonType.Back, -0.82f);

        recoveryUI = AddPage("recovery UI", false);
        AddBackground(recoveryUI, "Recovery");
        AddText(recoveryUI, "text", "Stuck? Recovery takes you and your boat\nback to the last port you visited.", 0.9f);
        AddButton(recoveryUI, "button recover", "Recover", StartMenuButtonType.Recover, -0.48f);
        AddButton(recoveryUI, "button back", "Back", StartMenuButtonType.Back, -0.82f);

        confirmQuitUI = AddPage("confirm quit UI", false);
        AddBackground(confirmQuitUI, "Quit?");
        AddText(confirmQuitUI, "text", "Progress since the last save will be lost.", 0.9f);
        AddButton(confirmQuitUI, "button confirm quit", "Quit", StartMenuButtonType.ConfirmQuit, -0.48f);
        AddButton(confirmQuitUI, "button back", "Back", StartMenuButtonType.Back, -0.82f);
    }

    private GameObject AddPage(string name, bool active)
    {
        var page = new GameObject(name);
        page.transform.SetParent(transform, false);
        page.SetActive(active);
        return page;
    }

    /// <summary>The parchment "bg (1)" with the page's title as its child.</summary>
    private void AddBackground(GameObject page, string title)
    {
        var bg = new GameObject("bg (1)");
        bg.transform.SetParent(page.transform, false);
        bg.transform.localScale = new Vector3(2.2f, 2.8f, 1f);
        bg.AddComponent<MeshRenderer>().sharedMaterial = _parchmentMaterial;
        GameObject label = AddLabel(bg.transform, "title", title, _titleFont, 0f);
        label.transform.localPosition = new Vector3(0f, 0.55f, -0.05f);
    }

    private void AddText(GameObject page, string name, string text, float y)
    {
        GameObject label = AddLabel(page.transform, name, text, _textFont, 0.1f);
        label.transform.localPosition = new Vector3(0f, y, -0.06f);
        label.transform.localScale = Vector3.one * 0.012f;
        TextMesh mesh = label.GetComponent<TextMesh>();
        mesh.anchor = TextAnchor.UpperCenter;
        mesh.alignment = TextAlignment.Center;
    }

    private GameObject AddLabel(Transform parent, string name, string text, Font font, float characterSize)
    {
        var label = new GameObject(name);
        label.transform.SetParent(parent, false);
        label.AddComponent<MeshRenderer>().sharedMaterial = _textMaterial;
        TextMesh mesh = label.AddComponent<TextMesh>();
        mesh.text = text;
        mesh.color = Color.black;
        mesh.font = font;
        mesh.characterSize = characterSize > 0f ? characterSize : 1f;
        mesh.anchor = TextAnchor.MiddleCenter;
        mesh.alignment = TextAlignment.Center;
        return label;
    }

    /// <summary>A button box (the pointer target, with its renderer) and its "text" label.</summary>
    private GameObject AddBox(GameObject page, string name, string label, float y)
    {
        var button = new GameObject(name);
        button.transform.SetParent(page.transform, false);
        button.transform.localPosition = new Vector3(0f, y, -0.1f);
        button.AddComponent<MeshRenderer>().sharedMaterial = _buttonMaterial;
        GameObject text = AddLabel(button.transform, "text", label, _textFont, 0.1f);
        text.transform.localPosition = new Vector3(0f, 0f, -0.02f);
        return button;
    }

    private void AddButton(GameObject page, string name, string label, StartMenuButtonType type, float y)
    {
        var control = AddBox(page, name, label, y).AddComponent<StartMenuButton>();
        control.type = type;
        control.menu = this;
    }

    private void AddToggle(GameObject page, string name, string label, float y)
    {
        GameObject box = AddBox(page, name, label, y);
        var toggle = box.AddComponent<GPButtonControlToggle>();
        toggle.onMaterial = new Material(_buttonMaterial) { name = "toggle on", color = new Color(0.85f, 0.75f, 0.5f) };
        toggle.offMaterial = new Material(_buttonMaterial) { name = "toggle off", color = new Color(0.45f, 0.38f, 0.3f) };
        box.GetComponent<MeshRenderer>().sharedMaterial = toggle.offMaterial;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonClick(StartMenuButtonType button)
    {
        switch (button)
        {
            case StartMenuButtonType.Continue:
                ContinueGame();
                break;
            case StartMenuButtonType.NewGame:
                StartNewGame();
                break;
            case StartMenuButtonType.Settings:
                DisableStartMenu();
                EnableSettingsMenu();
                break;
            case StartMenuButtonType.Quit:
                if (GameState.playing)
                {
                    DisableSettingsMenu();
                    EnableQuitConfirmMenu();
                }
                else
                {
                    GameState.QuitRequested = true;
                }
                break;
            case StartMenuButtonType.ConfirmQuit:
                GameState.QuitRequested = true;
                break;
            case StartMenuButtonType.Resume:
                if (GameState.playing) SettingsToGame();
                break;
            case StartMenuButtonType.Recovery:
                DisableSettingsMenu();
                EnableRecoveryMenu();
                break;
            case StartMenuButtonType.Back:
                Back();
                break;
        }
    }

    /// <summary>Loads the slot saved last (slot 0 when none is saved).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ContinueGame()
    {
        SaveLoadManager manager = SaveLoadManager.instance;
        if (manager != null) manager.LoadGame(SaveLoadManager.LastUsedSlot);
    }

    /// <summary>Clears slot 0 and loads a new world into it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartNewGame()
    {
        SaveLoadManager manager = SaveLoadManager.instance;
        if (manager == null) return;
        System.IO.File.Delete(SaveLoadManager.SlotPath(0));
        manager.LoadGame(0);
    }

    /// <summary>From the quit confirmation or the recovery page to the settings page; from the settings page to the title or the game.</summary>
    private void Back()
    {
        if (confirmQuitUI.activeSelf)
        {
            confirmQuitUI.SetActive(false);
            EnableSettingsMenu();
        }
        else if (recoveryUI.activeSelf)
        {
            DisableRecoveryMenu();
            EnableSettingsMenu();
        }
        else if (settingsUI.activeSelf)
        {
            if (GameState.playing)
            {
                SettingsToGame();
            }
            else
            {
                DisableSettingsMenu();
                EnableStartMenu();
            }
        }
    }

    /// <summary>Runs the page animations, then reads the menu key.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        RunAnims();
        if (!Input.GetKeyDown(KeyCode.Escape) && !Input.GetKeyDown(KeyCode.F10) && !Input.GetKeyDown(KeyCode.JoystickButton6))
        {
            return;
        }
        if (GameState.playing)
        {
            if (GameState.currentlyLoading) return;
            if (_openInGame) SettingsToGame();
            else GameToSettings();
        }
        else if (!startUI.activeSelf)
        {
            Back();
        }
    }

    /// <summary>In play: the menu opens in front of the player with the settings page, and the world pauses.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameToSettings()
    {
        _openInGame = true;
        GameState.inCursorMenu = true;
        Time.timeScale = 0f;
        MoveMenuToPlayer();
        EnableSettingsMenu();
    }

    /// <summary>Closes every page of the open menu and goes back to the game.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SettingsToGame()
    {
        DisableSettingsMenu();
        DisableRecoveryMenu();
        confirmQuitUI.SetActive(false);
        _openInGame = false;
        GameState.inCursorMenu = false;
        Time.timeScale = 1f;
    }

    /// <summary>Puts the menu 1.5 m in front of the player (the object tagged "Player"), facing it.</summary>
    private void MoveMenuToPlayer()
    {
        GameObject player = GameObject.FindWithTag("Player");
        if (player == null) return;
        Transform view = player.transform;
        transform.position = view.position + view.forward * 1.5f;
        transform.rotation = view.rotation;
    }

    /// <summary>In play the page also offers Resume, Recovery and Quit.</summary>
    private void EnableSettingsMenu()
    {
        bool inGame = GameState.playing;
        settingsUI.transform.Find("button resume").gameObject.SetActive(inGame);
        settingsUI.transform.Find("button recovery").gameObject.SetActive(inGame);
        settingsUI.transform.Find("button quit").gameObject.SetActive(inGame);
        Open(settingsUI);
    }

    private void DisableSettingsMenu() => settingsUI.SetActive(false);

    private void EnableRecoveryMenu() => Open(recoveryUI);

    private void DisableRecoveryMenu() => recoveryUI.SetActive(false);

    private void EnableStartMenu() => Open(startUI);

    internal void DisableStartMenu() => startUI.SetActive(false);

    private void EnableQuitConfirmMenu() => Open(confirmQuitUI);

    private void Open(GameObject page)
    {
        if (page.activeSelf) return;
        page.SetActive(true);
        page.transform.localScale = Vector3.one * 0.9f;
        _anims.Add(new KeyValuePair<GameObject, int>(page, Time.frameCount));
        animsPlaying++;
    }

    /// <summary>A page that opened in an earlier frame has grown to full size.</summary>
    private void RunAnims()
    {
        for (int i = _anims.Count - 1; i >= 0; i--)
        {
            GameObject page = _anims[i].Key;
            if (page != null && _anims[i].Value == Time.frameCount) continue;
            if (page != null) page.transform.localScale = Vector3.one;
            _anims.RemoveAt(i);
            animsPlaying--;
        }
    }
}

/// <summary>The game's state flags.</summary>
public static partial class GameState
{
    /// <summary>A world is loaded and played (false at the title).</summary>
    public static bool playing;

    /// <summary>A world is loading.</summary>
    public static bool currentlyLoading;

    /// <summary>A menu that frees the cursor is open in play.</summary>
    public static bool inCursorMenu;

    /// <summary>The bed the player lies in, or null.</summary>
    public static GameObject inBed;

    /// <summary>The player chose Quit; the GameHost ends the run.</summary>
    public static bool QuitRequested;
}
