/*
 * Component that stores itself in its Instance field on Awake.
 */
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public GameManager Instance;


    void Awake()
    {
        if(!Instance) Instance = this;
        else Destroy(this.gameObject);
    }
}
