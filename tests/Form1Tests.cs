using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace OSGeo4WInterface.Tests
{
    public class Form1Tests
    {
        static T Field<T>(object form, string name)
        {
            return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        [Fact]
        public void StartsWithFindButtonWhenNoInstallIsKnown()
        {
            using (var form = new Form1())
            {
                form.Show();
                Application.DoEvents();
                Assert.True(Field<Button>(form, "ButtonGDALFind").Visible);
                Assert.False(Field<ComboBox>(form, "GDALBox").Visible);
                form.Close();
            }
        }
    }
}
