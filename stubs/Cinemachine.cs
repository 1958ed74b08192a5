// Stand-in for the Cinemachine virtual camera: when one becomes active it moves the main camera to its x/y.
using UnityEngine;

namespace Cinemachine
{
    public class CinemachineVirtualCamera : MonoBehaviour
    {
        private void OnEnable()
        {
            var cam = Camera.main;
            if (cam == null) return;
            var z = cam.transform.position.z;
            cam.transform.position = new Vector3(transform.position.x, transform.position.y, z);
        }
    }
}
