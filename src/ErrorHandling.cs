/*
 * Reports an error message by writing it to Unity's error log.
 */
using UnityEngine;

namespace ResourceManager
{
    public static class ErrorHandling
    {
        public static void DisplayError(string message)
        {
            Debug.LogError(message);
        }
    }
}
