/*
 * Each frame, spins the object at speed degrees per second about axis, through its position offset
 * by center.
 */
using UnityEngine;

public class RotateAround : MonoBehaviour
{
    public Vector3 axis = Vector3.up;
    public float speed = 10f;
    public Vector3 center = Vector3.zero;
    
    void Update()
    {
        transform.RotateAround((transform.position + center), axis, (speed * Time.deltaTime));
    }
}
