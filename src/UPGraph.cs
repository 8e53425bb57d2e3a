/*
 * Wraps server requests. Every command goes through RawGraphCall, which signs it with an MD5 hash
 * of the command, the current user id and the salt from UPGraphConfig, then starts a UPGraphCall
 * coroutine whose handle callers can yield on. Convenience methods build argument tables for
 * friends, gifts, wall posts and game data, while image loads return TextureLoader objects started
 * on this component. Hashes made before InitialiseGraph sets UserFBID use an empty id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Boo.Lang.Runtime;
using UnityEngine;

[System.Serializable]
public class UPGraph : MonoBehaviour
{
    public string UserFBID = string.Empty;
    public Hashtable User;
    public bool initialised;
    public static UPGraph instance;
    private Hashtable urlParams;

    public virtual void Start()
    {
        // The first instance to start becomes the shared one; later instances leave it unchanged.
        if (instance == null)
            instance = this;
    }

    /// <summary>
    /// A coroutine: it yields on the user-info call's handle, then stores the response and its id,
    /// which later request hashes include.
    /// </summary>
    public virtual IEnumerator InitialiseGraph()
    {
        UPGraphCall userCall = GetUserInfo();
        yield return userCall.complete;
        User = userCall.response;
        UserFBID = (string)RuntimeServices.Coerce(User["id"], typeof(string));
        initialised = true;
    }

    public virtual UPGraphCall GetUserInfo()
    {
        return RawGraphCall("me");
    }

    public virtual UPGraphCall GetUserInfo(string id)
    {
        return RawGraphCall(id);
    }

    public virtual UPGraphCall GetFriends()
    {
        return GetFriends(false, string.Empty);
    }

    public virtual UPGraphCall GetFriends(bool appUsers, string idList)
    {
        return RawGraphCall("me/friends", new Boo.Lang.Hash {
            {
                "onlyAppUsers", appUsers
            },
            {
                "restrictIDs", idList
            }
        });
    }

    public virtual TextureLoader LoadProfilePicture(string id)
    {
        TextureLoader tl = new TextureLoader();
        // Running the loader's coroutine on this component keeps its handle in complete, so
        // callers can yield on it until the picture has arrived.
        tl.complete = StartCoroutine(tl.LoadTexture("https://graph.facebook.com/" + id + "/picture"));

        return tl;
    }

    public virtual TextureLoader LoadTexture(string url)
    {
        TextureLoader tl = new TextureLoader();
        tl.complete = StartCoroutine(tl.LoadTexture(url));

        return tl;
    }

    public virtual UPGraphCall GetGift(string code)
    {
        return RawGraphCall("getgift", new Boo.Lang.Hash {
            {
                "code", code
            }
        });
    }

    public virtual UPGraphCall SendGift(UPGiftInfo gift, UnityScript.Lang.Array idList)
    {
        string ids = string.Empty;

        // Joins the ids with commas, so ids 1, 2 and 3 become "1,2,3".
        for (int i = 0; i < idList.length; i++)
        {
            if (i > 0)
                ids = ids + ",";

            ids = ids + (idList[i] as string);
        }

        Hashtable update = gift.ToHashtable();
        update["idList"] = ids;

        return RawGraphCall("sendgift", update);
    }

    public virtual UPGraphCall PostToWall(Hashtable update, string id)
    {
        return RawGraphCall(id + "/feed", update, true);
    }

    public virtual UPGraphCall PostToWall(Hashtable update, UnityScript.Lang.Array idList)
    {
        string ids = string.Empty;

        for (int i = 0; i < idList.length; i++)
        {
            if (i > 0)
                ids = ids + ",";

            ids = ids + (idList[i] as string);
        }

        // Writes the joined ids into the caller's table, so the table passed in is changed.
        update["idList"] = ids;

        return RawGraphCall("multiwallpost", update);
    }

    /// <summary>
    /// The shorter overloads pass no arguments and a non-post request to the full form.
    /// </summary>
    public virtual UPGraphCall RawGraphCall(string cmd)
    {
        return RawGraphCall(cmd, null, false);
    }

    public virtual UPGraphCall RawGraphCall(string cmd, Hashtable args)
    {
        return RawGraphCall(cmd, args, false);
    }

    public virtual UPGraphCall RawGraphCall(string cmd, Hashtable args, bool post)
    {
        // The signed text is command, user id and salt joined by hyphens, such as "me-" followed
        // by the id, a hyphen and the salt.
        string ophash = cmd + "-" + UserFBID;
        ophash = ophash + "-" + UPGraphConfig.HASH_SALT_PHRASE;
        MD5 md5 = new MD5CryptoServiceProvider();
        UTF8Encoding encoding = new UTF8Encoding();
        byte[] hash = md5.ComputeHash(encoding.GetBytes(ophash));
        string ths = string.Empty;
        char prefix = '0';

        // Each byte becomes two lowercase hex digits, padding single digits with a zero, so byte
        // 10 gives "0a" and 16 bytes give 32 characters.
        for (int i = 0; i < hash.Length; i++)
        {
            string s = System.Convert.ToString(hash[i], 16);
            s = s.PadLeft(2, prefix);
            ths = ths + s;
        }

        ths = ths.PadLeft(32, prefix);
        UPGraphCall gc = new UPGraphCall(cmd, ths, ophash, args, post);
        // The request is already running when this returns; callers yield on complete and then
        // read response.
        gc.complete = StartCoroutine(gc.Complete());

        return gc;
    }

    public virtual UPGraphCall SetGameData(string key, string value)
    {
        return RawGraphCall("setgamedata", new Boo.Lang.Hash {
            {
                "key", key
            },
            {
                "value", value
            }
        });
    }

    public virtual UPGraphCall GetGameData(string k)
    {
        return RawGraphCall("getgamedata", new Boo.Lang.Hash {
            {
                "key", k
            }
        });
    }

    public virtual string GetURLParameter(object key)
    {
        // Parameters are decoded lazily on first use and cached for the component's lifetime.
        if (urlParams == null)
            DecodeURLParameters();

        return urlParams[key] as string;
    }

    public virtual void DecodeURLParameters()
    {
        string src = Application.srcValue;
        urlParams = new Hashtable();
        // Only the text after the first question mark is parsed, as pairs separated by ampersands.
        string[] parts = src.Split(new[] { '?' });

        if (parts.Length > 1)
        {
            parts = parts[1].Split(new[] { '&' });

            for (int i = 0; i < parts.Length; i++)
            {
                // Splitting on the first equals sign only keeps values containing equals signs
                // whole; pairs with no equals sign are dropped. For example "a=1&b=x%20y" gives a
                // as "1" and b as "x y".
                string[] pair = parts[i].Split(new[] { '=' }, 2);

                if (pair.Length > 1)
                    urlParams[pair[0]] = Uri.UnescapeDataString(pair[1]);
            }
        }
    }
}
