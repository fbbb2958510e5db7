// Stand-in for the game's enemies: EnemyAI, EnemyType and scan nodes.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class EnemyType : ScriptableObject
{
    public string enemyName;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead, isOutside, movingTowardsTargetPlayer;
    public PlayerControllerB targetPlayer;
    public Transform eye;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
}
