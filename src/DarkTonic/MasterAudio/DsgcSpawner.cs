/*
 * On Awake, clones the assigned DynamicSoundGroupCreator prefab's GameObject and parents the clone
 * under this object as its last child. It does nothing when no prefab is assigned.
 */
using UnityEngine;

/*! \cond PRIVATE */
namespace DarkTonic.MasterAudio {
    public class DsgcSpawner : MonoBehaviour {
        public DynamicSoundGroupCreator _soundGroupCreatorPrefab;

        /*! \cond PRIVATE */
        void Awake() {
            if (_soundGroupCreatorPrefab == null) {
                return;
            }

            var go = (GameObject)Instantiate(_soundGroupCreatorPrefab.gameObject);
            go.transform.SetParent(transform);
            go.transform.SetAsLastSibling();
        }
        /*! \endcond */
    }
}
/*! \endcond */
