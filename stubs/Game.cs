// Stand-in for the game's own classes (global namespace), with the members the plug-in reads and patches. Their bodies
// are plain, not the game's, but each does something that can be told apart from the plug-in's patched version.
using TMPro;
using UnityEngine;

public class TimeHandler : MonoBehaviour
{
    public static float pauseTime = 1f;
    public static float managerTime = 1f;

    bool rigsAreInterpolating;

    /// <summary>Pause and manager time multiply into the timescale; the rigs interpolate only in slow motion.</summary>
    public void Update()
    {
        Time.timeScale = pauseTime * managerTime;
        rigsAreInterpolating = managerTime < 1f;
    }
}

public class Limb : MonoBehaviour
{
    public enum PaceState { Walking, Flinging }
}

public class CharacterInformation : MonoBehaviour
{
    public Limb.PaceState paceState;
}

public class Balance : MonoBehaviour
{
    public float balanceForce = 1f;
    public CharacterInformation info;
    public Rigidbody leftKnee, rightKnee, leftLeg, rightLeg;

    public void Update() => StayBalanced();

    /// <summary>Lifts each knee straight up by the balance force.</summary>
    public void StayBalanced()
    {
        if(leftKnee != null)
            leftKnee.AddForce(Vector3.up * balanceForce, ForceMode.Acceleration);
        if(rightKnee != null)
            rightKnee.AddForce(Vector3.up * balanceForce, ForceMode.Acceleration);
    }
}

public class Rotation : MonoBehaviour
{
    public bool lookingRight;
    public float rotationForce = 1f;
    public Rigidbody hip;

    /// <summary>Turns the hip, else the rigidbody beside it, by the rotation force, away from the side it looks at.</summary>
    public void Update()
    {
        Rigidbody body = hip != null ? hip : GetComponent<Rigidbody>();
        body.AddTorque(Vector3.up * rotationForce * (lookingRight ? -1f : 1f), ForceMode.Acceleration);
    }
}

public class WeaponPickUp : MonoBehaviour
{
    /// <summary>Where the hover ray starts, as last read.</summary>
    public Vector3 rayOrigin;

    public void Update()
    {
        rayOrigin = transform.position;
    }
}

public class GameManager : MonoBehaviour
{
    public static GameManager Instance;
    public static bool stillInMenu = true;
    public TextMeshProUGUI winText;

    void Awake() => Instance = this;
}

public class ControllerHandler : MonoBehaviour
{
    public static ControllerHandler Instance;
    public Material[] colors;

    void Awake() => Instance = this;
}

public class Controller : MonoBehaviour
{
    public int playerID;
}

public class SetColorWhenDamaged : MonoBehaviour
{
    public Color startColor;
}
