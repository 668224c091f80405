/*
 * Returns an entity's customId or customType by reading the field through reflection when
 * EntityData has it. Otherwise it falls back to CommonAPI's extended property.
 */
using CommonAPI;
using System.Reflection;

namespace DSPMolecularHub
{
    /// <summary>
    /// 读取 EntityData 上的两个自定义标签 customId/customType。
    /// 字段存在时直接反射读取，否则退回 CommonAPI 的实体扩展属性；都取不到时返回 0。
    /// </summary>
    internal static class EntityCustom
    {
        private const string KeyCustomId = "customId";
        private const string KeyCustomType = "customType";

        // 字段可能不存在：缺失时退回扩展属性
        private static readonly FieldInfo CustomIdField =
            typeof(EntityData).GetField("customId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo CustomTypeField =
            typeof(EntityData).GetField("customType", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Only true when both fields were found. The getters check their own field independently.
        /// </summary>
        public static bool ReflectionAvailable => CustomIdField != null && CustomTypeField != null;

        public static int GetCustomId(EntityData entity)
        {
            if (CustomIdField != null) return (int)CustomIdField.GetValue(entity);
            // The fallback swallows any exception and returns 0, so callers cannot tell a missing
            // tag from an actual value of 0.
            try { return entity.GetProperty<int>(KeyCustomId); } catch { return 0; }
        }

        public static int GetCustomType(EntityData entity)
        {
            if (CustomTypeField != null) return (int)CustomTypeField.GetValue(entity);
            try { return entity.GetProperty<int>(KeyCustomType); } catch { return 0; }
        }
    }
}
