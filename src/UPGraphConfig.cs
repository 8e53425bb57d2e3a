/*
 * Holds the salt string UPGraph appends before hashing each request.
 */
using System;
using UnityEngine;

[System.Serializable]
public class UPGraphConfig : MonoBehaviour
{
    public static string HASH_SALT_PHRASE = "YOUR_HASH_SALT_PHRASE";
}
