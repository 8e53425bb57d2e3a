/*
 * Downloads an image as a coroutine. The texture starts as a transparent 1x1 texture until the
 * download finishes. A static counter shared by every loader throttles concurrent downloads, and a
 * waiting loader polls every half second while too many are active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Boo.Lang.Runtime;
using UnityEngine;

[System.Serializable]
public class TextureLoader
{
    public Texture2D texture;
    public bool loaded;
    public object complete;

    public virtual IEnumerator LoadTexture(object url)
    {
        texture = new Texture2D(1, 1);
        texture.SetPixel(0, 0, Color.clear);
        texture.Apply();

        while (texturesLoading > MAX_TEXTURES_LOADING)
            yield return new WaitForSeconds(0.5f);

        texturesLoading++;
        WWW www = new WWW((string)RuntimeServices.Coerce(url, typeof(string)));
        yield return www;
        texture = www.texture;
        loaded = true;
        texturesLoading--;
    }

    private static int texturesLoading;

    private static int MAX_TEXTURES_LOADING = 5;
}
