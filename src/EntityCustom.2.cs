using System.Reflection;

namespace DSPMolecularHub {
    // Reads customId/customType of an EntityData: directly from the field when the game's EntityData has it,
    // otherwise through CommonAPI's EntityData property extension.
    internal static class EntityCustom {
        // Field names, also used as CommonAPI property keys.
        private const string KeyCustomId = "customId";
        private const string KeyCustomType = "customType";

        // Resolved once; null when EntityData has no such field.
        private static readonly FieldInfo CustomIdField =
            typeof(EntityData).GetField(KeyCustomId, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo CustomTypeField =
            typeof(EntityData).GetField(KeyCustomType, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        public static bool ReflectionAvailable {
            get { return CustomIdField != null && CustomTypeField != null; }
        }

        public static int GetCustomId(EntityData entity) {
            // The entity is passed by value, so the ref to CommonAPI works on a local copy.
            if (CustomIdField != null) { return (int)CustomIdField.GetValue(entity); }
            try { return CommonAPI.EntityDataExtensions.GetProperty<int>(ref entity, KeyCustomId); }
            catch { return 0; }
        }

        public static int GetCustomType(EntityData entity) {
            if (CustomTypeField != null) { return (int)CustomTypeField.GetValue(entity); }
            try { return CommonAPI.EntityDataExtensions.GetProperty<int>(ref entity, KeyCustomType); }
            catch { return 0; }
        }
    }
}
