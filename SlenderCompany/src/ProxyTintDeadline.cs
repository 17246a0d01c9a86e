/*
 * Each frame compares time since startup, which ignores time scale, with a deadline set from
 * inside the assembly.
 */
using UnityEngine;

namespace SlenderCompany
{
    public sealed class ProxyTintDeadline : MonoBehaviour
    {
        /// <summary>
        /// Left at zero, the object deactivates on its first Update.
        /// </summary>
        internal float Deadline;

        private void Update()
        {
            if (Time.realtimeSinceStartup >= Deadline)
                gameObject.SetActive(false);
        }
    }

}
