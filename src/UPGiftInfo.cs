/*
 * Describes one giftable item and turns it into the argument table that UPGraph.SendGift sends.
 * The gift type is the object's own name, so gift objects are told apart by their names, as
 * UPGiftList.FindGift does.
 */
using System;
using System.Collections;
using UnityEngine;

[System.Serializable]
public class UPGiftInfo : MonoBehaviour
{
    public string title;
    public string picture;
    public string caption;

    public UPGiftInfo()
    {
        title = "A fantastic thing for your collection";
        picture = string.Empty;
        caption = "{*sender*} just sent you a fantastic thing for your collection.";
    }

    public virtual Hashtable ToHashtable()
    {
        Hashtable result = new Boo.Lang.Hash {
            {
                "name", title
            },
            {
                "giftType", name
            },
            {
                "caption", caption
            }
        };

        // The picture entry is sent only when one is set; the other three fields are always
        // present.
        if (picture != string.Empty)
            result["picture"] = picture;

        return result;
    }
}
