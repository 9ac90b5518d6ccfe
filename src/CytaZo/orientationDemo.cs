using UnityEngine;
using UnityEngine.Serialization;

namespace CytaZo
{
    /// <summary>
    /// Orientation sample script
    /// </summary>
    public class orientationDemo : MonoBehaviour
    {
        public RealityDevice device;
        
        private void Start()
        {
        }

        private void Update()
        {
            // Start from the report so that w is kept; only x, y and z are remapped below.
            Quaternion q = device.OrientationReport;
            // Map from Unity coordinate system to CytaZo coordinate system
            q.x = -device.OrientationReport.y;
            // Reading from the device report again rather than from q keeps the earlier assignment
            // to q.x from affecting this line.
            q.y = device.OrientationReport.x;
            q.z = -device.OrientationReport.z;
            transform.rotation = q;
        }
    }
}
