/*
 * Copies per-level parameters from GameData onto component fields. It reflects over every
 * MonoBehaviour on the object and its children that implements ISheetLoadable, and keeps each
 * field marked LoadFromSheet. For each such field it looks up the sheet parameter for that type,
 * name and level and writes it according to the field's type.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;

public class SheetLoadable
{
    public static void loadParamsFromSheet(GameObject gameObject, int level, string typeName)
    {
        // Nothing is done for a null object or for a type with no sheet parameters.
        if (gameObject == null || !Singleton<GameData>.instance.hasParamsInSheet(typeName)) return;

        // GetFields() with no binding flags returns public fields only, so non-public fields
        // carrying LoadFromSheet are never loaded.
        var fieldsTask = from b in gameObject.GetComponentsInChildren<MonoBehaviour>()
                         from fls in b.GetType().GetFields()
                         let b_fls = new { b, fls }
                         where b_fls.b.GetType().GetInterfaces().Any(k => k == typeof(ISheetLoadable))
                         where b_fls.fls.GetCustomAttributes(typeof(LoadFromSheet), false).Count(atr => atr.GetType() == typeof(LoadFromSheet)) > 0
                         select new ExposedProp(b_fls.b, b_fls.fls);

        System.Collections.Generic.List<ExposedProp> cachedProps = new System.Collections.Generic.List<ExposedProp>();
        cachedProps = fieldsTask.ToList();

        foreach (var prop in cachedProps)
        {
            var attribute = (LoadFromSheet)System.Attribute.GetCustomAttribute(prop.Value, typeof(LoadFromSheet));
            // The sheet key is the attribute's m_name, not the field's own name.
            string paramName = attribute.m_name;

            var param = Singleton<GameData>.instance.getParam(typeName, paramName, level);

            // A missing parameter leaves the field at its current value.
            if (param == null) continue;

            System.Type thisFieldType = prop.Value.FieldType;

            // Only float, int, string and enum fields are written; fields of any other type are
            // skipped.
            if (thisFieldType == typeof(float))
            {
                prop.Value.SetValue(prop.Key, param.m_float);
            }
            else if (thisFieldType == typeof(int))
            {
                prop.Value.SetValue(prop.Key, param.m_int);
            }
            else if (thisFieldType == typeof(string))
            {
                if (!string.IsNullOrEmpty(param.m_string))
                    prop.Value.SetValue(prop.Key, param.m_string);
            }
            else if (thisFieldType.IsEnum)
            {
                // An empty string leaves the enum unchanged; text that names no enum member makes
                // Enum.Parse throw.
                if (!string.IsNullOrEmpty(param.m_string))
                    prop.Value.SetValue(prop.Key, System.Enum.Parse(thisFieldType, param.m_string));
            }
        }
    }
}
