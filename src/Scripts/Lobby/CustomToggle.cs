/*
 * A clickable on/off toggle that swaps its label between onText and offText and tints its image
 * with one of four colors, chosen by state and by whether the pointer is over it. Each click flips
 * isOn and sets the non-hover color for the new state.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;

public class CustomToggle : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler {
    public bool isOn;

    [Space]
    public TextMeshProUGUI targetText;
    public string onText;
    public string offText;

    [Space]
    public Image targetGraphic;
    public Color onColor;
    public Color hoverOnColor;
    public Color offColor;
    public Color hoverOffColor;

    void Start() {
        this.targetText.text = this.isOn ? this.onText : this.offText;
        this.targetGraphic.color = this.isOn ? this.onColor : this.offColor;
    }

    public void OnPointerEnter(PointerEventData eventData) {
        this.targetGraphic.color = this.isOn ? this.hoverOnColor : this.hoverOffColor;
    }

    public void OnPointerExit(PointerEventData eventData) {
        this.targetGraphic.color = this.isOn ? this.onColor : this.offColor;
    }

    /// <summary>
    /// Explicit interface implementation, so the click handler is reachable only through
    /// IPointerClickHandler.
    /// </summary>
    void IPointerClickHandler.OnPointerClick(PointerEventData eventData) {
        isOn = !isOn;
        this.targetText.text = this.isOn ? this.onText : this.offText;
        this.targetGraphic.color = this.isOn ? this.onColor : this.offColor;
    }
}
