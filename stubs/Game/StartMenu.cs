// Stand-in for the game's title menu (Assembly-CSharp): StartMenu builds its title page of
// pointer buttons, each a GoPointerButton with a TextMesh label child, and routes their clicks.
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
}

public class GoPointerButton : MonoBehaviour
{
    public bool unclickable;

    /// <summary>The pointer clicked this button.</summary>
    public virtual void OnActivate() { }
}

public class StartMenuButton : GoPointerButton
{
    public StartMenuButtonType type;
    public StartMenu menu;

    public override void OnActivate()
    {
        if (!unclickable) menu.ButtonClick(type);
    }
}

public class StartMenu : MonoBehaviour
{
    private GameObject startUI;

    private void Awake()
    {
        startUI = new GameObject("start UI");
        startUI.transform.SetParent(transform, false);
        AddButton(startUI, "button continue", "Continue", StartMenuButtonType.Continue, 0);
        AddButton(startUI, "button new game", "New Game", StartMenuButtonType.NewGame, 1);
        AddButton(startUI, "button settings", "Settings", StartMenuButtonType.Settings, 2);
        AddButton(startUI, "button quit", "Quit", StartMenuButtonType.Quit, 3);
    }

    private void AddButton(GameObject page, string name, string label, StartMenuButtonType type, int row)
    {
        var button = new GameObject(name);
        button.transform.SetParent(page.transform, false);
        button.transform.localPosition = new Vector3(0f, -0.25f * row, 0f);
        var control = button.AddComponent<StartMenuButton>();
        control.type = type;
        control.menu = this;
        var text = new GameObject("text");
        text.transform.SetParent(button.transform, false);
        text.AddComponent<TextMesh>().text = label;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonClick(StartMenuButtonType button)
    {
        if (button == StartMenuButtonType.Quit) GameState.QuitRequested = true;
    }
}

public static class GameState
{
    /// <summary>The player chose Quit; the GameHost ends the run.</summary>
    public static bool QuitRequested;
}
