/*
 * Sends one signed command to a relative callback script as a form post and exposes its parsed
 * JSON reply. The request begins in the constructor, and UPGraph runs Complete as a coroutine to
 * fill response.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Boo.Lang.Runtime;
using UnityEngine;

[System.Serializable]
public class UPGraphCall
{
    public Hashtable response;
    private WWW web;
    public object complete;
    public bool completed;

    public UPGraphCall(string cmd, string hash, string phash, Hashtable fields, bool post)
    {
        WWWForm wf = new WWWForm();
        wf.AddField("command", cmd);
        wf.AddField("hash", hash);

        if (post)
            wf.AddField("upfb_method", "post");

        if (fields != null)
        {
            foreach (DictionaryEntry field in fields)
            {
                // Each argument is sent as a string field whose name is its key prefixed with
                // "up_".
                wf.AddField("up_" + field.Key, (string)RuntimeServices.Coerce(field.Value, typeof(string)));
            }
        }

        web = new WWW("callback.php", wf);
    }

    public virtual IEnumerator Complete()
    {
        yield return web;
        // completed is set before parsing, so a reader seeing it true within the same step may
        // still find response unset.
        completed = true;
        response = JSON.ParseJSON(web.text);
    }
}
