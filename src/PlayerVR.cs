/*
 * Applies a pose held in public fields to the body and both hand objects each frame. Net.Move
 * writes these fields from its reader thread, and Update copies them onto the transforms on the
 * main thread wherever they differ.
 */
using UnityEngine;

public class PlayerVR : MonoBehaviour
{
    public Vector3 position;
    public Vector3 lHandPos;
    public Vector3 rHandPos;
    public Quaternion rotate;
    public Quaternion lHandRot;
    public Quaternion rHandRot;
    public GameObject lHand;
    public GameObject rHand;

    // Update is called once per frame
    void Update()
    {
        // Until a value is written, position is zero, so the body is held at the world origin.
        if (position != transform.position)
        {
            transform.position = position;
        }
        if (rotate != transform.rotation)
        {
            transform.eulerAngles = rotate.eulerAngles;
        }

        if(lHandPos != lHand.transform.position)
        {
            lHand.transform.position = lHandPos;
        }
        if (lHandRot!= lHand.transform.rotation)
        {
            lHand.transform.eulerAngles = lHandRot.eulerAngles;
        }

        if (rHandPos != rHand.transform.position)
        {
            rHand.transform.position = rHandPos;
        }
        if (rHandRot != rHand.transform.rotation)
        {
            rHand.transform.eulerAngles = rHandRot.eulerAngles;
        }
    }
}
