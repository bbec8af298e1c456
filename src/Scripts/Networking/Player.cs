/*
 * Pairs a player's display name with its network id.
 */
using UnityEngine;

public class Player
{
    public string name;
    public int id;


    public Player (string name, int id) {
        this.name = name;
        this.id = id;
    }
}
