// Stand-in for UnityEngine (core module): the object lookup the Misc page's pause-menu rows make.
namespace UnityEngine
{
    public partial class Object
    {
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None).FirstOrDefault();
    }
}
