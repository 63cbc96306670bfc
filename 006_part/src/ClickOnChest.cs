/*
 * On each left mouse press, casts a ray from the assigned camera through the cursor and logs the
 * hit point with the name of the hit object's root.
 */
using UnityEngine;

public class ClickOnChest : MonoBehaviour
{
    public Camera LocalUserCharacterCamera;

    private void Update()
    {
        if (Input.GetMouseButtonDown(0))
        {
            Ray ray = LocalUserCharacterCamera.ScreenPointToRay(Input.mousePosition);
            RaycastHit hit;
            // Hits farther than 10 units are ignored, so those clicks log nothing.
            if (Physics.Raycast(ray, out hit, 10f))
            {
                forever.UnityLogger.UnityLogger.Info("[ClickOnChest] GetMouseButtonDown(0) Raycast.Hit(" + hit.point.ToString() + ") [" + hit.transform.root.name + "]");
            }
        }
    }
}
