/*
 * Click receiver put on each pooled button of the terminal panel. The VR pointer's click reaches
 * it through the event system; it runs the button's current action when the panel accepts it.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace TrucTweaks;

/// <summary>
/// Clic d'un bouton du panneau : l'action courante du bouton, si le panneau accepte le clic.
/// </summary>
internal class PanelClick : MonoBehaviour, IPointerClickHandler
{
    internal TerminalPanel Panel;
    /// <summary>
    /// Replaced on every redraw, so a reused button runs the action of the page now shown.
    /// </summary>
    internal Action Action;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (Panel != null && Action != null && Panel.AcceptClick(eventData))
            Action();
    }
}
