/*
 * Eases this object's x and y toward the target's each frame with Mathf.SmoothDamp, keeping z;
 * Start caches the transform that Update reads and writes.
 */
using System;
using UnityEngine;

/**
* Just a port of Smooth Follow
* dropping the Z axis.
*/
[Serializable]
public class SmoothFollow2D : MonoBehaviour
{
    public Transform target;
    public float smoothTime = 0.3f;
    
    Transform thisTransform;
    /// <summary>
    /// SmoothDamp updates each axis through ref, so this must persist between frames.
    /// </summary>
    Vector2 velocity;
    
    public virtual void Start() {
        thisTransform = transform;
    }
    
    public virtual void Update() {
        Vector3 position = thisTransform.position;
        position.x = Mathf.SmoothDamp(position.x, target.position.x, ref velocity.x, smoothTime);
        thisTransform.position = position;

        position = thisTransform.position;
        position.y = Mathf.SmoothDamp(position.y, target.position.y, ref velocity.y, smoothTime);
        thisTransform.position = position;        
    }

}
