/*
 * Rebuilds a level from a save file. It replaces the previous level root with a new hierarchy that
 * holds one child parent per LevelObject.SerializableType. It then deserializes the file through a
 * binder that limits which types may be created, writes the saved vertices and colours into the
 * terrain mesh, and instantiates each saved object from LevelObjectBank before handing it its
 * saved data. The root is kept in a static field, so each call tears down what the previous call
 * built. When the file is missing it returns false and leaves the terrain untouched.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;

public class LevelLoader : MonoBehaviour
{
    /// <summary>
    /// Root of everything the last successful or attempted load created; the next LoadLevel
    /// destroys it before building again.
    /// </summary>
    public static Transform cityParent;

    public static bool LoadLevel(string path, GameObject terrain, out Transform[] cityParents)
    {
        if (cityParent != null)
        {
            // Destroying the root also takes the per-type parents and every loaded object under
            // it.
            Destroy(cityParent.gameObject);
        }

        cityParent = new GameObject("CityParent").transform;
        int numberOfParents = System.Enum.GetValues(typeof(LevelObject.SerializableType)).Length;
        cityParents = new Transform[numberOfParents];
        for (int i = 0; i < numberOfParents; i++)
        {
            cityParents[i] = new GameObject(((LevelObject.SerializableType)i).ToString() + "Parent").transform;
            cityParents[i].parent = cityParent;
        }

        LevelEditorTool.SerializedLevel levelData = null;

        if (File.Exists(path))
        {
            BinaryFormatter bFormatter = new BinaryFormatter();
            bFormatter.Binder = new LevelDataBinder();
            using (FileStream oFileStream = File.OpenRead(path))
            {
                levelData = (LevelEditorTool.SerializedLevel)bFormatter.Deserialize(oFileStream);
            }
        }
        else
        {
            // The new root and its per-type parents are thrown away, so a missing file leaves no
            // empty hierarchy behind; the out array still refers to those parents.
            Destroy(cityParent.gameObject);
            return false;
        }

        // Writes to the shared mesh, so the terrain asset itself is changed. The collider is cleared
        // and given the mesh again so it rebuilds from the new vertices.
        Mesh terrainMesh = terrain.GetComponent<MeshFilter>().sharedMesh;
        Vector3[] readVertices = new Vector3[levelData.terrainVertices.Length];
        for (int i = 0; i < readVertices.Length; i++)
        {
            readVertices[i] = Utilities.Vector3FromSavedVector3(levelData.terrainVertices[i]);
        }

        terrainMesh.vertices = readVertices;

        Color[] readColours = new Color[levelData.terrainColours.Length];
        for (int i = 0; i < readColours.Length; i++)
        {
            // Only r, g and b are stored, so the three-argument constructor gives every vertex
            // colour an alpha of 1.
            readColours[i] = new Color(levelData.terrainColours[i].r, levelData.terrainColours[i].g, levelData.terrainColours[i].b);
        }

        terrainMesh.colors = readColours;
        // Normals are rebuilt after the vertices change so lighting follows the loaded heights.
        terrainMesh.RecalculateNormals();
        terrain.GetComponent<MeshCollider>().sharedMesh = null;
        terrain.GetComponent<MeshCollider>().sharedMesh = terrainMesh;

        LevelObject[] connectPowerLater = new LevelObject[levelData.levelObjects.Count];
        for (int i = 0; i < levelData.levelObjects.Count; i++)
        {
            int index = levelData.levelObjects[i].prefabIndex;
            // prefabIndex is the same index SerializeForSave wrote, so the bank's prefab array
            // order must match the one used when the file was saved.
            GameObject instObject = Instantiate(LevelObjectBank.Instance.prefabs[index]);
            LevelObject instLevelObject = instObject.GetComponent<LevelObject>();
            // This starts the object's DelayedPlacement coroutine; objects whose wait count is
            // zero are already in place when this call returns, the rest still sit at the parking
            // height.
            instLevelObject.DeserializeFromSave(levelData.levelObjects[i]);
            instLevelObject.transform.parent = cityParents[(int)instLevelObject.sType];
            connectPowerLater[i] = instLevelObject;
        }

        // Runs once after every saved object has been instantiated.
        LevelEditor.ConfigureRoads();

        return true;
    }

    // Only the game's own save types and plain generic collections may be read from a level file.
    sealed class LevelDataBinder : SerializationBinder
    {
        /// <summary>
        /// Matched as prefixes of the incoming type name and as exact generic definition names in
        /// IsAllowedType; e.g. "System.Collections.Generic.List`1[[...]]" starts with the List`1
        /// entry.
        /// </summary>
        static readonly string[] allowedCollections = new string[] {
            "System.Collections.Generic.List`1",
            "System.Collections.Generic.Dictionary`2",
            "System.Collections.Generic.KeyValuePair`2",
            "System.Collections.Generic.GenericEqualityComparer`1",
            "System.Collections.Generic.ObjectEqualityComparer`1"
        };

        public override System.Type BindToType(string assemblyName, string typeName)
        {
            // AssemblyName strips version, culture and key, leaving only the simple name to
            // compare.
            string simpleName = new AssemblyName(assemblyName).Name;
            bool allowed = simpleName == typeof(LevelLoader).Assembly.GetName().Name;

            // Core-library types pass this first stage only if their name begins with one of the
            // listed generic collections.
            if (!allowed && simpleName == "mscorlib")
            {
                foreach (string collection in allowedCollections)
                {
                    if (typeName.StartsWith(collection))
                    {
                        allowed = true;
                        break;
                    }
                }
            }

            if (!allowed)
            {
                throw new SerializationException("Unexpected type in level file: " + typeName);
            }

            // The name test only looked at the start of the name, so the resolved type is checked
            // again as a whole; a List`1 whose argument comes from another assembly passes the
            // prefix test but fails here. A type that cannot be resolved skips this second check.
            System.Type type = System.Type.GetType(typeName + ", " + assemblyName);

            if (type != null && !IsAllowedType(type))
            {
                throw new SerializationException("Unexpected type in level file: " + typeName);
            }

            return type;
        }

        /// <summary>
        /// Walks a type recursively: arrays are judged by their element type, primitives and string
        /// always pass, types from this assembly pass, and core-library generics pass only if their
        /// definition is listed. Any generic that passes has each of its arguments checked in turn,
        /// e.g. Dictionary&lt;string, List&lt;int&gt;&gt; passes. A non-generic core type that is
        /// not primitive, such as decimal, is refused.
        /// </summary>
        static bool IsAllowedType(System.Type type)
        {
            if (type.IsArray)
            {
                return IsAllowedType(type.GetElementType());
            }

            if (type.IsPrimitive || type == typeof(string))
            {
                return true;
            }

            bool allowed = type.Assembly == typeof(LevelLoader).Assembly;

            if (!allowed && type.IsGenericType && type.Assembly == typeof(object).Assembly)
            {
                allowed = System.Array.IndexOf(allowedCollections, type.GetGenericTypeDefinition().FullName) >= 0;
            }

            if (allowed && type.IsGenericType)
            {
                foreach (System.Type argument in type.GetGenericArguments())
                {
                    if (!IsAllowedType(argument))
                    {
                        return false;
                    }
                }
            }

            return allowed;
        }
    }
}
