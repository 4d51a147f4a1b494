using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using TMPro;

//Handles the drawing of the deck slugs in the scroll view
namespace BrisaTec.Ccg
{
	/// <summary>
	/// Binds the scroll view's slug handling to DeckSlug; all behaviour comes from SlugScrollView.
	/// </summary>
	public class DeckManagerScrollView : SlugScrollView<DeckSlug>
	{
	}
}
