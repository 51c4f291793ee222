/*
 * Sets the text to hoverColor while the pointer hovers. On leaving, it restores the color saved
 * when the hover began, through a hover trigger set up in Start.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using SytaRen.Extensions;

public class HoverTextColor : MonoBehaviour
{
    [SerializeField]
    TMP_Text text = null;
    [SerializeField]
    Color hoverColor = Color.white;

    Color prevColor;

    void Start()
    {
        this.CreateOnHoverTrigger(OnHover);
    }

    void OnHover (bool isHover) {
        if (isHover)
        {
            prevColor = text.color;
            text.color = hoverColor;
        }
        else
        {
            text.color = prevColor;
        }
    }
}
