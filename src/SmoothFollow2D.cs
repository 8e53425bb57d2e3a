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
    /// SmoothDamp reads and updates this through ref each frame, so it must stay a field to carry
    /// each axis's speed over.
    /// </summary>
    Vector2 velocity;
    
    public virtual void Start() {
        thisTransform = transform;
    }
    
    public virtual void Update() {
        float tmp_x = Mathf.SmoothDamp(thisTransform.position.x, target.position.x, ref velocity.x, smoothTime);
        Vector3 position = thisTransform.position;
        position.x = tmp_x;
        // Z is left untouched.
        thisTransform.position = position;

        float tmp_y = Mathf.SmoothDamp(thisTransform.position.y, target.position.y, ref velocity.y, smoothTime);
        position = thisTransform.position;
        position.y = tmp_y;
        thisTransform.position = position;        
    }

}
