// Web and SFTP collections of the main scene: the add-collection form prefab that CollectionController.AddExtHttp/AddExtFtp instantiate.
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;

public static partial class Scene
{
    public static GameObject AddExtFormPrefab;

    static partial void BuildWebCollections()
    {
        AddExtFormPrefab = Host.NewPrefab("FormAddExt");
        AddExtFormPrefab.AddComponent<RectTransform>().sizeDelta = new Vector2(700, 560);
        AddExtFormPrefab.AddComponent<Image>();
        var form = AddExtFormPrefab.AddComponent<AddExtCollectionFromPrefab>();
        Set(form, "titleText", Tmp(AddExtFormPrefab, "Title", "", new Vector2(0, 240), new Vector2(660, 44)));
        Set(form, "hintText", Tmp(AddExtFormPrefab, "Hint", "", new Vector2(0, 190), new Vector2(660, 50)));

        // Поля: подпись слева, ввод справа
        string[,] fields = { { "nameInput", "Имя", "Name" }, { "urlInput", "Адрес", "Address" }, { "loginInput", "Логин", "Login" }, { "passwordInput", "Пароль", "Password" } };
        for (int i = 0; i < fields.GetLength(0); i++)
        {
            var label = Tmp(AddExtFormPrefab, fields[i, 2] + "Label", fields[i, 1], new Vector2(-230, 120 - i * 70), new Vector2(180, 44));
            Localize(label.gameObject, fields[i, 2]);
            Set(form, fields[i, 0], EditorInput(AddExtFormPrefab, fields[i, 2], new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(90, 120 - i * 70), new Vector2(440, 50)));
        }

        Button confirm = UiButton(AddExtFormPrefab, "Confirm", "Добавить", new Vector2(-120, -230));
        Localize(confirm.gameObject, "Add");
        Button cancel = UiButton(AddExtFormPrefab, "Cancel", "Отмена", new Vector2(120, -230));
        Localize(cancel.gameObject, "Cancel");
        Set(form, "confirmButton", confirm);
        Set(form, "cancelButton", cancel);

        Set(Collection, "prefabFormAddExt", AddExtFormPrefab);
    }
}
