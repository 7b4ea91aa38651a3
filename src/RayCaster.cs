/*
 * Each frame, casts rays through a 30-pixel grid of screen points against layer 9 only, and turns
 * on the MeshRenderer of every object hit. The grid size comes from this object's Camera at Start,
 * and the rays come from Camera.main.
 */
using UnityEngine;

public class RayCaster : MonoBehaviour
{
	private int xres;
	private int yres;
	private Camera cam;

	public GameObject prefab;
	
	// Use this for initialization
	void Start () {
		Camera cam = GetComponent<Camera>();
		xres = cam.pixelWidth;
		yres = cam.pixelHeight;
	}
	
	// Update is called once per frame
	void Update () 
	{
		int mask = (1 << 9);
		RaycastHit hit;
		int stride = 30;
		// At 1920×1080 the loops cover x from 0 to 1860 and y from 0 to 1020, giving 63 × 35 =
		// 2205 rays per frame.
		for(float y = 0.0f; y < yres - stride; y+=stride)
		{
			for(float x = 0.0f; x < xres - stride; x+=stride)
			{
				Vector3 screenPoint = new Vector3(x, y, 0.0f);
				Ray ray = Camera.main.ScreenPointToRay(screenPoint);
                if (Physics.Raycast(ray.origin, ray.direction, out hit, Mathf.Infinity, mask))
				{
					Debug.DrawRay(ray.origin, ray.direction * hit.distance, Color.gray);
					Debug.Log("Did Hit");
					var meshRenderer = hit.transform.gameObject.GetComponent<MeshRenderer>();
					meshRenderer.enabled = true;
				}
			}
		}
	}
}
