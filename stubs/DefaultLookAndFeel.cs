// Stand-in for the DevExpress look-and-feel component: it keeps the skin that SetSkinStyle set.
namespace DevExpress.LookAndFeel
{
    public class DefaultLookAndFeel
    {
        private readonly UserLookAndFeel lookAndFeel = new UserLookAndFeel();

        public UserLookAndFeel LookAndFeel
        {
            get { return lookAndFeel; }
        }
    }

    public class UserLookAndFeel
    {
        private string skinName;

        public string SkinName
        {
            get { return skinName; }
        }

        public void SetSkinStyle(string skinName)
        {
            this.skinName = skinName;
        }
    }
}
