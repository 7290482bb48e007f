/*
 * Sets a non-public instance field by name through reflection.
 */
using System.Reflection;

namespace DialogueEditor.Helpers
{
    public static class ReflectUtil
    {
        // 设置对象的非公开字段
        public static void SetNotPublicVar(object instance, string fieldName, object value)
        {
            // Only fields on the runtime type are searched, and an unknown name makes GetField
            // return null.
            instance.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(instance, value);
        }
    }
}
