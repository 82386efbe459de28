// Stand-in for I2 Localization's Localize component (I2.Loc.Localize): puts its term's translation into the Text beside it.
using UnityEngine;
using UnityEngine.UI;

namespace I2.Loc
{
    public class Localize : MonoBehaviour
    {
        public string mTerm = string.Empty;

        public string Term
        {
            get { return mTerm; }
            set { SetTerm(value); }
        }

        void OnEnable() => OnLocalize();

        public void SetTerm(string primary, string secondary = null)
        {
            if (!string.IsNullOrEmpty(primary))
                mTerm = primary;
            OnLocalize();
        }

        public void OnLocalize()
        {
            if (!enabled || !gameObject.activeInHierarchy || string.IsNullOrEmpty(mTerm))
                return;
            // Only a UI Text is filled; I2's Localize also drives other targets such as
            // TextMeshPro.
            var text = GetComponent<Text>();
            string translation = LocalizationManager.GetTermTranslation(mTerm);
            if (text != null && translation.Length > 0)
                text.text = translation;
        }
    }
}
