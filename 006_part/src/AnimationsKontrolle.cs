using UnityEngine;

public class AnimationsKontrolle : MonoBehaviour
{
	private Animator animator;
	private float timePassed;

    // Use this for initialization
    void Start ()
    {
		animator = GetComponent<Animator> ();
    }
	
	// Update is called once per frame
	void Update ()
    {
		timePassed += Time.deltaTime;

		// Fixed 12-second cycle: walk from 3 to 6 s, hit from 9 to 12 s, idle otherwise.
		animator.SetBool ("IsWalking", timePassed > 3.0f && timePassed <= 6.0f);
		animator.SetBool ("IsHitting", timePassed > 9.0f && timePassed <= 12.0f);

		if (timePassed >= 12.0f)
		{
			timePassed = 0.0f;
		}
    }
}
