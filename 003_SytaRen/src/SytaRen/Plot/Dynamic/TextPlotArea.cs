/*
 * Draws one plot region with a hover label and top and right border lines. The label shows while
 * the area is hovered or whenever AlwaysShowLabel is set. OnHover reports only the raw hover state
 * to listeners. SetLimitedTop and SetLimitedRight make the matching border line transparent when
 * limited and opaque otherwise.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using UnityEngine.Events;
using System;
using static SytaRen.Extensions.UnityExtensions;
using static SytaRen.Extensions.LibraryExtensions;

namespace SytaRen.Plot.Dynamic
{
  public class TextPlotArea : PlotArea
  {
    public class OnHoverEvent : UnityEvent<bool> { }
    public OnHoverEvent OnHover { get; } = new OnHoverEvent();
    
    [SerializeField] UILineRenderer lineTop = null;
    [SerializeField] UILineRenderer lineRight = null;
    [SerializeField] TMP_Text hoverLabel = null;
    

    bool _showLabel = false;

    public string Text {
      get => hoverLabel.text;
      set { hoverLabel.SetTextSafe(value); }
    }

    public bool AlwaysShowLabel {
      get => _showLabel;
      set {
        _showLabel = value;
        ToggleLabel(value);
      }
    }


    void Start()
    {
      // Reapplies the label state from AlwaysShowLabel so the label matches it before any hover
      // happens.
      hoverLabel.gameObject.SetActive(AlwaysShowLabel);
      gameObject.CreateOnHoverTrigger(OnAreaHovered);
    }

    public override void SetLimitedTop(bool isLimited)
    {
      SetLimit(lineTop, !isLimited);
    }

    public override void SetLimitedRight(bool isLimited)
    {
      SetLimit(lineRight, !isLimited);
    }

    void OnAreaHovered(bool isHover)
    {
      // Leaving hover hides the label only when AlwaysShowLabel is false.
      ToggleLabel(isHover || AlwaysShowLabel);
      OnHover.Invoke(isHover);
    }

    void SetLimit(UILineRenderer line, bool toShow)
    {
      // Convert.ToSingle turns true into 1 and false into 0, so the line becomes fully opaque or
      // fully transparent while keeping its colour.
      line.color = line.color.WithAlpha(Convert.ToSingle(toShow));
    }

    void ToggleLabel(bool toShow)
    {
      hoverLabel?.gameObject.SetActive(toShow);
    }
  }
}
