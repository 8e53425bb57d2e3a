/*
 * Drives a test screen for a social graph service. Start finds the friend selector and gift list
 * on the graph's object, picks a default gift and launches GetUserInfo, which initialises the
 * graph, then loads the user's picture, saved score, profile and any gift named in the page URL.
 * OnGUI draws nothing until the graph is initialised. It reads the pending UPGraphCall fields to
 * choose what to draw: a null field means idle, and a completed one means done. SendGift starts a
 * gift send for the current gift type, and print_r renders responses into debugString.
 */
using System;
using System.Collections;
using UnityEngine;

[Serializable]
public class TestUPGraph : MonoBehaviour
{
	
	public string debugString = "debug: ";
	
	public UPGraph graph;
	UPGraphCall run;
	public TextureLoader userTex;
	
	int version = 2;
	
	/// <summary>
	/// Null shows the status form; "Post Another" sets it back to null.
	/// </summary>
	UPGraphCall posting;
	string inpCommentString = string.Empty;
	/// <summary>
	/// Name of the selected gift; SendGift looks the gift up by this name.
	/// </summary>
	string giftType = string.Empty;
	
	public string wallPostTitle = "Unity Rocks";
	public string wallPostCaption = "I've posted an update from my test unity application.";
	public string wallPostLink = "http://www.sample-games.example/";
	
	public int score = 0;
	UPGraphCall loadScore;
	UPGraphCall saveScore;
	UPGraphCall sendingGift;
	
	UPFriendSelector friendSelector;
	UPGiftList giftList;
	
	public virtual void Start() {		
		friendSelector = (UPFriendSelector)graph.GetComponent(typeof(UPFriendSelector));
		giftList = (UPGiftList)graph.GetComponent(typeof(UPGiftList));
		
		// With an empty gift list, giftType stays empty.
		if (giftList.gifts.Length > 0) {
			giftType = giftList.gifts[0].name;
		}
		
		StartCoroutine(GetUserInfo());
	}
		
	public virtual IEnumerator GetUserInfo() {
		
// IMPORTANT
// Must set the run in background to true otherwise the web player will not be loaded.
		Application.runInBackground = true;
		
		// Waits for the graph's own coroutine so graph.User is filled before it is read below.
		yield return graph.StartCoroutine(graph.InitialiseGraph());
		
		userTex = graph.LoadTexture((string)graph.User["picture"]);
		
		loadScore = graph.GetGameData("score");
		
		yield return loadScore.complete;
						
		// A missing key (null cast, int.Parse throws) or a non-numeric value resets the score to
		// 0.
		try {
			score = int.Parse((string)loadScore.response["score"]);			
		} catch (Exception) {
			score = 0;
		}
		
		UPGraphCall userInfo = graph.GetUserInfo("sampleuser");
		yield return userInfo.complete;
		
		debugString += print_r(userInfo.response);
		
		string giftCode = graph.GetURLParameter("giftCode");
		
		// Null means the page URL carries no gift code.
		if (giftCode != null) {
		
			UPGraphCall gift = graph.GetGift(giftCode);
			yield return gift.complete;	
			
			debugString += print_r(gift.response);
			
			// Claimed is compared to the string "1", so only unclaimed gifts that have a type are
			// spawned.
			if (gift.response["type"] != null && !object.Equals(gift.response["claimed"], "1")) {
				UPGiftInfo giftOb = giftList.FindGift((string)gift.response["type"]);
				
				if (giftOb != null) {
				
					GameObject newOb = (GameObject)Instantiate(giftOb.gameObject);
					// DontRequireReceiver lets gift objects without a GiftReceived method be
					// spawned without error.
					newOb.SendMessage("GiftReceived", gift.response, SendMessageOptions.DontRequireReceiver);
				
				}
			
			}
		
		}
			
	}

	
	public virtual void OnGUI() {
		if(graph.initialised) {					
			GUI.Label(new Rect(10,0,50,50), userTex.texture);
			
		
			if (posting == null) {
								
				GUI.Label(new Rect(10, 60, 50, 30), "Status: ");
				
				inpCommentString = GUI.TextField(new Rect(70,60,90,30), inpCommentString);
								
				if (GUI.Button(new Rect(170,60,150,30), "Post to wall")) {
				
					posting = graph.PostToWall(new Boo.Lang.Hash{
																		{"link", wallPostLink},
																		{"name", wallPostTitle},
																		{"caption", wallPostCaption},
																		{"message", inpCommentString},
																	}, (string)graph.User["id"]);
				
				}
			
			} else if (posting.completed) {
			
				GUI.Label(new Rect(10, 60, 90 ,50), "Update posted");
				
				if (GUI.Button(new Rect(110,60,150,30), "Post Another")) {
					posting = null;
				}
			
			} else {
			
				GUI.Label(new Rect(10, 60, 90 ,50), "Posting update...");
			
			}
			
			if (loadScore.completed) {
				GUI.Label(new Rect(10, 120, 100, 30), "Score: " + score);
				
				// A new save starts only when none is in flight; a press at 20 sets 30 and sends
				// "30".
				if (saveScore == null || saveScore.completed) {
				
					if (GUI.Button(new Rect(120, 120, 100, 30), "Get Points")) {
						score += 10;						
						
						saveScore  = graph.SetGameData("score", "" + score);
					
					}
				
				} else {
					GUI.Label(new Rect(120, 120, 100 ,30), "Saving");
				}
			}
			
			// Gift controls are hidden while a send is pending or the friend selector is open.
			if (sendingGift != null && !sendingGift.completed) {
			
				GUI.Label(new Rect(10, 180, 100 ,30), "Sending...");
			
			} else if (!friendSelector.enabled) {
			
				GUI.Label(new Rect(10, 180, 100 ,20), "Gift type: ");
				
				for (int i = 0; i < giftList.gifts.Length; i++) {
					string thisGift = giftList.gifts[i].name;
					
					// Toggles sit 110 px apart from x = 121, so gift 0 is at 121 and gift 1 at
					// 231; the selected one returns true, so reassigning is harmless.
					if (GUI.Toggle(new Rect(120 + (110*i) + 1, 180, 100, 20), giftType == thisGift, thisGift)) {
						giftType = thisGift;
					}
				}
								
				if (GUI.Button(new Rect(10,210,300,30), "Send " + giftType + " to your friends")) {
					
					friendSelector.windowTitle = "Choose up to five friends";
					friendSelector.nextButtonTitle = "Send Gift";
					
					friendSelector.enabled = true;
					friendSelector.ListFriends(this, "SendGift");
				}
				
				if (GUI.Button(new Rect(10,260,300,30), "Send " + giftType + " to your friends who play")) {
					
					friendSelector.windowTitle = "Choose up to five friends";
					friendSelector.nextButtonTitle = "Send Gift";
					
					friendSelector.enabled = true;
					friendSelector.ListFriends(this, "SendGift", true);
				}
				
				
				
			}
		
		}
	
	}
	
	/// <summary>
	/// An unknown giftType sends nothing; otherwise the stored call makes OnGUI show "Sending...".
	/// </summary>
	public virtual void SendGift(UnityScript.Lang.Array idList) {
		UPGiftInfo giftOb = giftList.FindGift(giftType);
						
		if (giftOb != null) {
			UPGiftInfo gift = (UPGiftInfo)giftOb.GetComponent(typeof(UPGiftInfo));
			sendingGift = graph.SendGift(gift, idList);			
		}
	}

	public static string print_r(object val) {
		return print_r(val, 0);
	}

	/// <summary>
	/// Indents d spaces. Strings are quoted, and hashtables and arrays recurse at depth d + 1. A
	/// hashtable holding a =&gt; "x" gives "{", a newline, then "a =&gt;   'x',  }".
	/// </summary>
	public static string print_r(object val, int d) {

		string indent = string.Empty;
		for(int i=0; i<d; i++) {
			indent = indent + " ";
		}

		if(val is string) {
			return indent + " '" + val + "'";
		}

		if(val is Hashtable) {
			indent = indent + "{\n";
			foreach (DictionaryEntry o in ((Hashtable)val)) {
				indent = indent + o.Key + " => " + print_r(o.Value, d + 1) + ", ";
			}

			return indent + " }";
		}

		if(val is UnityScript.Lang.Array) {
			indent = indent + "[\n";
			foreach(object o in ((UnityScript.Lang.Array) val)) {
				indent = indent + print_r(o, d + 1) + ", ";
			}

			return indent + " ]";			
		}

		// Other values, numbers or null, produce only the indentation.
		return indent;
	}
	
}
