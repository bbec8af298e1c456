/*
 * Shows one player's name in the room view's list.
 */
using UnityEngine;
using TMPro;

public class LobbyPlayer : MonoBehaviour
{
    public TextMeshProUGUI playerName;

    public void Init (string playerName) {
        this.playerName.text = playerName;
    }
}
