using System.Windows.Forms;

namespace QuarkQlip
{
    /// <summary>
    /// [FormUndoPanel クラスの定義]　削除の取り消し用パネル（カードを載せて表示する画面）
    /// </summary>
    public class FormUndoPanel : Form
    {
    }
}
