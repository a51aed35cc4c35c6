// Stand-in for the game's main-menu classes (Assembly-CSharp): only the members the plug-in
// calls or patches. A page (MenuLocation) stays an active GameObject and shows or hides with its
// `active` flag; an option's ButtonMouseClick runs its eventClick, then the MenuNextLocation on
// the option (or above it) opens the next page through the Menu.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

/// <summary>
/// The menu controller on the object tagged "World"; opens firstLocation at Start. A page change
/// starts the page transition, so a second OpenNextLocation in the same frame is ignored.
/// </summary>
public class Menu : MonoBehaviour
{
    public GameObject firstLocation;
    public GameObject locationNow;
    public int transitionFrame = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (firstLocation != null) OpenNextLocation(firstLocation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenNextLocation(GameObject objectLocation)
    {
        if (transitionFrame == Time.frameCount) return;
        transitionFrame = Time.frameCount;
        if (locationNow != null && locationNow != objectLocation)
        {
            MenuLocation previous = locationNow.GetComponent<MenuLocation>();
            if (previous != null) previous.Active(false);
        }
        locationNow = objectLocation;
        MenuLocation next = objectLocation != null ? objectLocation.GetComponent<MenuLocation>() : null;
        if (next != null) next.Active(true);
    }
}

/// <summary>One page of the menu.</summary>
public class MenuLocation : MonoBehaviour
{
    public bool active { get => Il2CppValue<bool>(); set => Il2CppValue(value); }

    public GameObject buttonBack;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Active(bool x)
    {
        active = x;
        CanvasGroup group = GetComponent<CanvasGroup>();
        if (group != null)
        {
            group.alpha = x ? 1f : 0f;
            group.interactable = x;
            group.blocksRaycasts = x;
        }
    }
}

/// <summary>Opens nextLocation through menu, then selects changeCase on the new page.</summary>
public class MenuNextLocation : MonoBehaviour
{
    public GameObject nextLocation { get => Il2CppRef<GameObject>(); set => Il2CppRef(value); }
    public Menu menu { get => Il2CppRef<Menu>(); set => Il2CppRef(value); }
    public GameObject changeCase { get => Il2CppRef<GameObject>(); set => Il2CppRef(value); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Click()
    {
        menu.OpenNextLocation(nextLocation);
        if (changeCase != null)
        {
            ButtonMouseMenu selector = menu.GetComponent<ButtonMouseMenu>();
            if (selector != null) selector.ChangeCase(changeCase);
        }
    }
}

/// <summary>A clickable option: a pointer release or the submit key runs the click.</summary>
public class ButtonMouseClick : MonoBehaviour
{
    public UnityEvent eventClick = new UnityEvent();
    public bool interactive = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivationInteractive(bool x)
    {
        interactive = x;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerDown(PointerEventData eventData)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PointerUp()
    {
        Press();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void keyDown()
    {
        Press();
    }

    private void Press()
    {
        if (!interactive) return;
        if (eventClick != null) eventClick.Invoke();
        for (Transform t = transform; t != null && t.GetComponent<MenuLocation>() == null; t = t.parent)
        {
            MenuNextLocation next = t.GetComponent<MenuNextLocation>();
            if (next == null) continue;
            if (next.enabled && next.nextLocation != null) next.Click();
            break;
        }
    }
}

/// <summary>The keyboard selection of the menu: the option that the submit key clicks.</summary>
public class ButtonMouseMenu : MonoBehaviour
{
    public GameObject caseNow;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeCase(GameObject objectCase)
    {
        caseNow = objectCase;
    }
}

/// <summary>The vanilla options' mouse-over behaviour (the Exit option's quit).</summary>
public class Menu_RunMouse : MonoBehaviour
{
}

public class Localization_UIText : MonoBehaviour
{
}

public class UI_Colors : MonoBehaviour
{
}

public class UI_TextFontLanguage : MonoBehaviour
{
}

public class UIShadow : MonoBehaviour
{
}

public class UIShiny : MonoBehaviour
{
}

public class UIGradient : MonoBehaviour
{
}

/// <summary>The scroll view of the Author page.</summary>
public class MenuScrolac : MonoBehaviour
{
}
