/*
 * Shows a friend picker window. ListFriends fetches the friend list (or ten generated entries in
 * the editor), sorts it by name, sizes a roughly square grid and window, then marks the selector
 * initialised. OnGUI draws the window each frame. FriendWindow draws only the rows in view, and
 * RenderFriendButton tracks picks in toggles and the selected count. The Select button hands the
 * chosen ids to a caller-supplied component method through SendMessage, and both Select and Cancel
 * disable the component.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class UPFriendSelector : MonoBehaviour
{
    public int windowId;
    public string windowTitle;
    public int minWidth;
    public int minHeight;
    public UPGraph graph;
    public int maxSelection;
    public string nextButtonTitle;
    public string cancelButtonTitle;
    public int friendButtonWidth;
    public int friendButtonHeight;
    public int titleYOffset;

    public UPFriendSelector()
    {
        windowTitle = "Friends";
        minWidth = 200;
        minHeight = 200;
        maxSelection = 5;
        nextButtonTitle = "Select";
        cancelButtonTitle = "Cancel";
        friendButtonWidth = 110;
        friendButtonHeight = 140;
        titleYOffset = 15;
    }

    public virtual void Start()
    {
        // Default layout used until ListFriends computes a size fitted to the list.
        windowDimensions = new Rect(10, 10, Screen.width - 20, Screen.height - 90);
        fullWindowWidth = Screen.width - 20;
        fullWindowHeight = Screen.height - 50;

        if (graph == null)
            graph = (UPGraph)GetComponent(typeof(UPGraph));

        initialised = false;
        // Disabling stops OnGUI from drawing until the component is enabled again; CloseWindow
        // returns it to this same state.
        enabled = false;
    }

    public virtual void OnGUI()
    {
        friendButtonStyle = GUI.skin.FindStyle("FriendButton");

        if (friendButtonStyle == null)
            friendButtonStyle = GUI.skin.button;

        // GUI.Window returns the rectangle after any dragging, so storing it keeps the window
        // where the user left it on the next frame.
        windowDimensions = GUI.Window(windowId, windowDimensions, FriendWindow, windowTitle);

        // The Select button sits 20 pixels below the window's bottom right corner, and Cancel sits
        // below its bottom left, so both move with the window.
        if (GUI.Button(new Rect(windowDimensions.xMax - 100, windowDimensions.yMax + 20, 100, 30), nextButtonTitle))
        {
            BroadcastSelection();
            CloseWindow();
        }

        if (GUI.Button(new Rect(windowDimensions.xMin, windowDimensions.yMax + 20, 60, 25), cancelButtonTitle))
            CloseWindow();
    }

    private void FriendWindow(int wid)
    {
        // Scrolling is only turned on by ListFriends when the grid is larger than the window;
        // otherwise the offset is pinned to zero so the visibility test below compares against an
        // unscrolled view.
        if (scrolling)
            scrollPosition = GUI.BeginScrollView(new Rect(5, 5, windowDimensions.width - 10, windowDimensions.height - 10), scrollPosition, new Rect(0, 0, fullWindowWidth, fullWindowHeight));
        else
            scrollPosition = new Vector2(0, 0);

        if (initialised)
        {
            if (friends.length == 0)
                GUI.Label(new Rect(30, 30, 100, 50), "No friends...");
            else
            {
                int num = 0;

                // Each row i spans titleYOffset + i * friendButtonHeight up to the next row's top;
                // with offset 15 and height 140, row 2 covers 295 to 435.
                for (int i = 0; i < friendY; i++)
                {
                    float top = scrollPosition.y;
                    float bottom = scrollPosition.y + windowDimensions.height;
                    int rowTop = titleYOffset + i * friendButtonHeight;
                    int rowBottom = titleYOffset + (i + 1) * friendButtonHeight;

                    // A row is drawn only if it overlaps the visible band from the scroll offset
                    // to offset plus window height. Skipped rows still advance num by friendX, so
                    // later rows index the right friends.
                    if (!(rowTop >= bottom || rowBottom <= top))
                    {
                        for (int j = 0; j < friendX; j++)
                        {
                            // Guards the last row, which may be only partly filled when the count
                            // is not a multiple of friendX.
                            if (num < friends.length)
                            {
                                Hashtable fr = friends[num] as Hashtable;
                                string frid = string.Empty + fr["id"];
                                string frname = string.Empty + fr["name"];

                                RenderFriendButton(j, i, frid, frname, this, graph);

                                num++;
                            }
                        }
                    }
                    else
                        num += friendX;
                }
            }
        }
        else
            GUI.Label(new Rect(30, 30, 100, 50), "Loading...");

        if (scrolling)
            GUI.EndScrollView();
    }

    private void RenderFriendButton(int x, int y, string id, string name, UPFriendSelector sel, UPGraph graph)
    {
        if (textures == null)
            textures = new Hashtable();

        // Each id's picture download starts once and the loader is cached, so repeated frames
        // reuse the same texture as it arrives.
        if (!textures.ContainsKey(id))
            textures[id] = graph.LoadTexture("https://graph.facebook.com/" + id + "/picture");

        // The selection state lives in toggles, not in the GUI control, so the checkbox is rebuilt
        // from it every frame.
        bool current = toggles.ContainsKey(id);

        // The checkbox with the friend's name sits in the bottom 40 pixels of the cell, below the
        // picture button.
        bool selected = GUI.Toggle(new Rect(x * friendButtonWidth + 5, titleYOffset + (y + 1) * friendButtonHeight - 40, friendButtonWidth - 10, 20), current, name);

        // Clicking the picture flips the same selection as the checkbox.
        if (GUI.Button(new Rect(x * friendButtonWidth + 5, titleYOffset + y * friendButtonHeight, friendButtonWidth - 10, friendButtonHeight - 40), ((TextureLoader)textures[id]).texture))
            selected = !selected;

        // Deselecting is always allowed. Selecting only succeeds while fewer than maxSelection are
        // chosen; otherwise nothing is stored and the checkbox shows unticked again on the next
        // frame.
        if (selected != current)
            if (current)
            {
                toggles.Remove(id);
                this.selected--;
            }
            else if (this.selected < maxSelection)
            {
                toggles[id] = true;
                this.selected++;
            }
    }

    public virtual void ListFriends(Component component, string method)
    {
        // Both short overloads start the coroutine overload with no id restriction, the first also
        // excluding the app-user filter.
        StartCoroutine_Auto(ListFriends(component, method, false, string.Empty));
    }

    public virtual void ListFriends(Component component, string method, bool appUsers)
    {
        StartCoroutine_Auto(ListFriends(component, method, appUsers, string.Empty));
    }

    /// <summary>
    /// Resets callback target, scroll and selection before loading, so a reused selector starts
    /// with no picks.
    /// </summary>
    public virtual IEnumerator ListFriends(Component component, string method, bool appUsers, string idList)
    {
        callbackComponent = component;
        callbackMethod = method;
        scrollPosition = new Vector2(0, 0);
        toggles = new Hashtable();
        selected = 0;

        // Outside the editor the list comes from the server; the coroutine waits on the call's
        // completion handle before reading its data array.
        if (!Application.isEditor)
        {
            friendCall = graph.GetFriends(appUsers, idList);
            yield return friendCall.complete;
            friends = (UnityScript.Lang.Array)friendCall.response["data"];

            // An empty list shows the no-friends label without running the sizing code below.
            if (friends.length == 0)
            {
                initialised = true;
                yield break;
            }
        }
        else
        {
            // In the editor ten entries with ids 0 to 9 and names bob0 to bob9 stand in for the
            // server list.
            friends = new UnityScript.Lang.Array();

            for (int i = 0; i < 10; i++)
                friends.Add(new Boo.Lang.Hash {
                    {
                        "id", string.Empty + i
                    },
                    {
                        "name", "bob" + i
                    }
                });
        }

        Hashtable friendHash = new Hashtable();
        UnityScript.Lang.Array friendNames = new UnityScript.Lang.Array();
        int fi = 0;

        // Each name maps to a queue of its original indices, so duplicate names stay distinct
        // after sorting: two entries named the same at indices 2 and 7 come out as 2 then 7.
        for (fi = 0; fi < friends.length; fi++)
        {
            object friendName = ((Hashtable)friends[fi])["name"];

            if (!friendHash.ContainsKey(friendName))
                friendHash[friendName] = new Queue();

            ((Queue)friendHash[friendName]).Enqueue(fi);
            friendNames.Add(friendName);
        }

        // Sorting the names, then dequeuing an index per sorted name, rebuilds the friends array
        // in name order.
        friendNames.Sort();
        UnityScript.Lang.Array sortedFriends = new UnityScript.Lang.Array();

        for (fi = 0; fi < friendNames.length; fi++)
        {
            int index = (int)((Queue)friendHash[friendNames[fi]]).Dequeue();
            sortedFriends.Add(friends[index]);
        }

        friends = sortedFriends;

        int maxWidth = Screen.width - 20;
        int maxHeight = Screen.height - 100;
        // The grid aims for a square: 10 friends give friendX = floor(sqrt(10)) = 3, narrowed if
        // three columns exceed the usable screen width.
        friendX = Mathf.FloorToInt(Mathf.Sqrt(friends.length));

        if (friendX * friendButtonWidth > maxWidth)
            friendX = Mathf.FloorToInt(maxWidth / friendButtonWidth);

        // Rows round up, so 10 friends over 3 columns need 4 rows with one entry in the last.
        friendY = Mathf.CeilToInt(friends.length * 1.0f / friendX);
        int nw = maxWidth;
        int nh = maxHeight;
        int nt = 10;
        int nl = 10;

        // If the grid fits, the window shrinks to it plus a 30 pixel margin and is centred; on an
        // 800 pixel wide screen, 3 columns give width 360 and left 220.
        if (friendX * friendButtonWidth + 30 < maxWidth)
        {
            nw = friendX * friendButtonWidth + 30;
            nl = (Screen.width - nw) / 2;
        }

        // Height works the same way, except the centring leaves 80 pixels below for the buttons.
        // On a 600 pixel screen maxHeight is 500, so 4 rows of 140 do not fit, and the window
        // keeps height 500 at top 10.
        if (friendY * friendButtonHeight < maxHeight)
        {
            nh = friendY * friendButtonHeight + 10;
            nt = (Screen.height - nh - 80) / 2;
        }

        if (nw < minWidth)
            nw = minWidth;

        if (nh < minHeight)
            nh = minHeight;

        windowDimensions = new Rect(nl, nt, nw, nh);
        // The scroll content is the full grid plus the title offset, 3 * 110 by 15 + 4 * 140 = 330
        // by 575 in the example above.
        fullWindowWidth = friendX * friendButtonWidth;
        fullWindowHeight = titleYOffset + friendY * friendButtonHeight;

        // In that example the 575 pixel content exceeds the 500 pixel window, so the scroll view
        // is used.
        if (windowDimensions.width < fullWindowWidth || windowDimensions.height < fullWindowHeight)
            scrolling = true;

        initialised = true;
    }

    public virtual void BroadcastSelection()
    {
        UnityScript.Lang.Array ids = new UnityScript.Lang.Array();
        // Only ids still in toggles are sent, so deselected friends are left out.
        foreach (DictionaryEntry toggle in toggles) ids.Add(toggle.Key as string);
        callbackComponent.SendMessage(callbackMethod, ids);
    }

    public virtual void CloseWindow()
    {
        // Clearing initialised makes the window show the loading label if it is enabled again
        // before the next list arrives.
        initialised = false;
        enabled = false;
    }

    private int selected;
    private Hashtable textures;
    private Hashtable toggles;
    private Rect windowDimensions;
    private Vector2 scrollPosition;
    private int fullWindowWidth;
    private int fullWindowHeight;
    private bool initialised;
    private bool scrolling;
    private UPGraphCall friendCall;
    private UnityScript.Lang.Array friends;
    private int friendX;
    private int friendY;
    private GUIStyle friendButtonStyle;
    private Component callbackComponent;
    private string callbackMethod;
}
