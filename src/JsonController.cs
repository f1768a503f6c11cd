using System;
using UnityEngine;

/// <summary>
/// Texts shown to the user, read once from Resources/texts.json; an id the file lacks keeps the
/// default text its caller gives.
/// </summary>
public class JsonController
{
	[Serializable]
	public class TextEntry
	{
		public string id;
		public string text;
	}

	[Serializable]
	public class TextList
	{
		public TextEntry[] texts;
	}

	static TextList _texts = null;

	public static string GetText(TextID id, string defaultText)
	{
		if (_texts == null)
		{
			TextAsset file = Resources.Load<TextAsset>("texts");
			if (file != null)
				_texts = JsonUtility.FromJson<TextList>(file.text);
		}

		if (_texts != null && _texts.texts != null)
		{
			foreach (TextEntry entry in _texts.texts)
			{
				if (entry.id == id.ToString())
					return entry.text;
			}
		}
		return defaultText;
	}
}
