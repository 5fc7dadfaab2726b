/*
 * Runs the collection screen, built with UI Toolkit. The screen has a searchable, sortable table
 * of tracks read from SQL tables, plus a side list that shows either the queue
 * (`_allTracksPlaylist`) or the order list (`_allTracksOrder`). Pointer callbacks on the rows
 * handle selection, double-click start, right-click menus built from uGUI prefabs, dragging a
 * collection row onto the side list, and drag reordering inside the queue. Both drags share one
 * ghost GameObject, placed by scaling panel coordinates with `uiScale`. `Start` builds the screen
 * first and then loads each table in turn, waiting while the database reports busy. Path lookups
 * are rebuilt lazily when marked dirty, and mp3 lyrics flags are cached against the file's write
 * time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using UnityEngine.EventSystems;
using FMODUnity;
using TMPro;
using FMOD.Studio;
using TagLib;
using Debug = UnityEngine.Debug;
using Path = System.IO.Path;
using Button = UnityEngine.UI.Button;
using VocalizePackageEditor = Vocalize.PackageEditor.VocalizePackageEditor;

public partial class CollectionController : MonoBehaviour
{
    // ДЛЯ ПОРЯДКА ТРЕКОВ В ОЧЕРЕДИ (ПЕРЕТАСКИВАНИЕ)
    // ----------------------------

    /// <summary>
    /// Начинает перетаскивание элемента порядка треков
    /// </summary>
    private void StartPlaylistReorderDrag(VisualElement item)
    {
        // Without a ghost the drag never starts, so `_isPlaylistReorderDragging` stays false.
        // Every later move past the threshold calls this again, and the pointer-up only resets the
        // state.
        if (_currentDragGhost == null) return;

        // `_playlistDragFromIndex` is the bound index recorded by `OnPlaylistItemPointerDown`. If
        // the queue shrank after the press (for example to 3 items while the index is 5), the drag
        // is not started.
        if (_playlistDragFromIndex < 0 || _playlistDragFromIndex >= _allTracksPlaylist.Count) return;


        // Once this flag is set, `OnPlaylistItemPointerMove` stops testing the 10-unit threshold
        // and only moves the ghost. `OnPlaylistItemPointerUp` then calls
        // `CompletePlaylistReorderDrag` before resetting.
        _isPlaylistReorderDragging = true;
        
        // Показываем призрак
        _currentDragGhost.SetActive(true);
        
        // Показываем название и путь трека в призраке
        var track = _allTracksPlaylist[_playlistDragFromIndex];
        // The serialized text array holds the track name in slot 0 and the path in slot 1. An
        // array with a single entry shows only the name.
        if (_dragGhostTexts != null && _dragGhostTexts.Length > 0)
        {
            if (_dragGhostTexts.Length > 0) 
                _dragGhostTexts[0].text = track.name;
            if (_dragGhostTexts.Length > 1)
                _dragGhostTexts[1].text = track.path;
        }
        
        // Устанавливаем позицию призрака под курсором
        UpdateDragGhostPosition(_playlistDragStartPos);
        
        // Подсвечиваем перетаскиваемый элемент
        item.AddToClassList("dragging");
    }

    /// <summary>
    /// Завершает перетаскивание порядка треков
    /// </summary>
    private void CompletePlaylistReorderDrag(PointerUpEvent evt)
    {
        // 1. Скрываем призрак
        if (_currentDragGhost != null)
        {
            // The ghost is hidden before any early return, so it disappears even when the drop is
            // ignored below.
            _currentDragGhost.SetActive(false);
        }
        
        // Если текущий источник данных — не очередь, выходим
        if (_listViewPlaylist.itemsSource != _allTracksPlaylist) return;

        // The index is read before the drop test because `GetPlaylistDropIndex` falls back to this
        // same value when nothing useful is under the pointer.
        int fromIndex = _playlistDragFromIndex;
        // The start index is re-checked because the queue can change between the press and the
        // release.
        if (fromIndex < 0 || fromIndex >= _allTracksPlaylist.Count) return;
    
        // Определяем индекс сброса по позиции мыши
        int toIndex = GetPlaylistDropIndex(evt.position);

        // Negative drop results are moved to the top of the queue.
        if (toIndex < 0)
        {
            toIndex = 0;
        }
        // A row can still carry an index from an earlier, longer binding. For example, index 7
        // over a 5-item queue becomes 4 here, so `MovePlaylistItem` never rejects the move.
        if (toIndex >= _allTracksPlaylist.Count)
        {
            toIndex = _allTracksPlaylist.Count - 1;
        }

        // A drop on the row's own position, or the fallback that returns the start index, leaves
        // the queue and selection untouched and skips the rebuild.
        if (toIndex == fromIndex) return;

        // Перемещаем элемент в данных
        MovePlaylistItem(fromIndex, toIndex);

        // Перестраиваем ListView
        _listViewPlaylist.Rebuild();
        
        // Переустанавливаем выбор (важно, чтобы подсветка осталась корректной)
        _listViewPlaylist.selectedIndex = toIndex;
        // Selection is set after `Rebuild` so it points at the moved track's new position.
        // Scrolling keeps that row visible when it was dropped near an edge.
        _listViewPlaylist.ScrollToItem(toIndex);
    }

    /// <summary>
    /// Finds the queue index under a panel position. It walks from the picked element up through
    /// its parents until it meets a row carrying the `(path, name, index, created)` tuple, and
    /// returns the tuple's index. If no row is found, it uses the list's edges: within 5 units of
    /// the top it returns 0, within 5 units of the bottom it returns the last index. Anywhere else
    /// it returns the start index, which `CompletePlaylistReorderDrag` treats as no move.
    /// </summary>
    private int GetPlaylistDropIndex(Vector2 pointerPos)
    {
        try
        {
            // `Pick` returns the topmost element at the position, usually a Label inside a row
            // rather than the row itself, hence the walk up the parents.
            var picked = _root?.panel?.Pick(pointerPos);
            // `safety` caps the climb at 32 ancestors.
            int safety = 0;
            while (picked != null && safety++ < 32)
            {
                // Collection rows and queue rows store the same tuple shape, so the type test
                // alone cannot tell the two lists apart.
                if (picked.userData is ValueTuple<string, string, int, string> itemData)
                {
                    // Only rows inside the side list count, so releasing over a collection row
                    // does not return that table's index.
                    if (_listViewPlaylist != null && _listViewPlaylist.Contains(picked))
                        return itemData.Item3;
                }
                // Moves one level up; the loop ends at the panel root, where `parent` is null.
                picked = picked.parent;
            }
        }
        catch
        {
            // ignored
        }

        // Если курсор у краёв ListView, возвращаем первый или последний индекс, иначе исходный
        if (_listViewPlaylist != null)
        {
            // Example: with the list's top edge at y 44, a pointer at y 47 returns 0, so a drop
            // just above the first row still reaches the top.
            if (pointerPos.y <= _listViewPlaylist.worldBound.yMin + 5f) return 0;
            // On an empty queue this would be -1, but `CompletePlaylistReorderDrag` has already
            // returned for any start index outside the list.
            if (pointerPos.y >= _listViewPlaylist.worldBound.yMax - 5f) return _allTracksPlaylist.Count - 1;
        }

        // Returning the start index makes `CompletePlaylistReorderDrag` exit at its equal-index
        // check.
        return _playlistDragFromIndex;
    }

    /// <summary>
    /// Перемещает элемент в списке данных
    /// </summary>
    private void MovePlaylistItem(int fromIndex, int toIndex)
    {
        // Защита от выхода за пределы при самом движении
        if (fromIndex < 0 || fromIndex >= _allTracksPlaylist.Count) return;
        // Both indices are checked against the count before removal. Example: moving from 1 to 3
        // in [A,B,C,D] removes B to give [A,C,D], then inserts at 3 to give [A,C,D,B]. B ends at
        // index 3, which is the index selected afterwards.
        if (toIndex < 0 || toIndex >= _allTracksPlaylist.Count) return;

        // The item is read before `RemoveAt`, because removal shifts every later element down by
        // one.
        var item = _allTracksPlaylist[fromIndex];

        // Удаляем из старого места
        _allTracksPlaylist.RemoveAt(fromIndex);
        
        // Защищаем целевой индекс
        toIndex = Mathf.Clamp(toIndex, 0, _allTracksPlaylist.Count);

        // Вставляем на новое место
        _allTracksPlaylist.Insert(toIndex, item);
    }

    /// <summary>
    /// Сбрасывает состояние перетаскивания порядка
    /// </summary>
    private void ResetPlaylistReorderDrag()
    {
        // Runs on every pointer-up from a queue row, drag or plain click, so the mouse capture
        // taken in `OnPlaylistItemPointerDown` is released each time.
        if (_playlistDraggedItem != null)
        {
            _playlistDraggedItem.RemoveFromClassList("dragging");
            // Освобождаем захват мыши у этого элемента
            _playlistDraggedItem.ReleaseMouse();
        }

        // The ghost is hidden here too, covering releases where `CompletePlaylistReorderDrag` did
        // not run.
        if (_currentDragGhost != null)
        {
            _currentDragGhost.SetActive(false);
        }

        // Clearing the pressed row makes later move and up events return at their first check.
        _playlistDraggedItem = null;
        _isPlaylistReorderDragging = false;
        // -1 marks "no pending reorder"; the range checks in the start and complete methods reject
        // it.
        _playlistDragFromIndex = -1;
    }

    /// <summary>
    /// Registered on every collection row by `MakeCollectionItem`. A right press opens the track
    /// menu. A left press on the star toggles the favourite. Any other left press captures the
    /// mouse to prepare a drag and may start the track on a double click. Handled presses stop
    /// propagation so the ListView does not process them further.
    /// </summary>
    private void OnPointerDownEvent(PointerDownEvent evt)
    {
        // Убедимся, что событие произошло на нашем элементе
        if (evt.currentTarget is not VisualElement itemRoot)
            return;

        // Игнорируем, если кликнули не по самому элементу, а по скроллбару
        if (evt.target != itemRoot)
        {
            // Presses on the row's child labels are accepted. Only targets outside the row, such
            // as a scroller, are ignored.
            if (itemRoot.Contains(evt.target as VisualElement) == false) return;
        }

        // Безопасное получение userData
        if (itemRoot.userData is not ValueTuple<string, string, int, string> itemData) return;
        // The tuple order is set by `BindCollectionItem`: path first, then name, bound index and
        // creation text.
        var (path, name, index, created) = itemData;

        // Any dialog or popup registered as current is destroyed on every row press, before the
        // buttons are told apart.
        Destroy(ApplicationData.currentDialog);
        
        // Выделяем элемент (если еще не выделен)
        if (_listViewCollection.selectedIndex != index)
            _listViewCollection.selectedIndex = index;

        // ОБРАБОТКА ПРАВОЙ КНОПКИ МЫШИ
        if (evt.button == 1) // Правая кнопка
        {
            // The position is scaled but not flipped; `ShowContextMenu` turns it into
            // bottom-origin screen space with `Screen.height - y`.
            ShowContextMenu(PanelToScreenWithoutInverse(evt.position), name, path, created, itemRoot);
            evt.StopPropagation();
            return;
        }

        // ОБРАБОТКА ЛЕВОЙ КНОПКИ МЫШИ
        if (evt.button == 0)
        {
            // 1. Проверяем, не нажал ли пользователь на "Избранное" (звездочку)
            var targetElement = evt.target as VisualElement;
            // `favourite-label` is the last of the six labels that `MakeCollectionItem` puts in
            // each row.
            var favLabel = itemRoot.Q<Label>("favourite-label");
            
            // A row without the star label skips straight to drag preparation.
            if (favLabel != null)
            {
                // Если цель клика — сама звездочка или ее контейнер
                if (targetElement == favLabel || (targetElement != null && favLabel.Contains(targetElement)))
                {
                    // The toggle returns before mouse capture, so a press on the star never turns
                    // into a drag or counts toward a double click.
                    AddTrackToFavourite(name, path, itemRoot);
                    evt.StopPropagation();
                    return; // Выходим, чтобы не запускать Drag
                }
            }

            // 2. Подготовка к Перетаскиванию (Дрегу)

            _dragStartPos = evt.position;
            // The press alone is not a drag. `OnPointerMove` sets the flag only after the pointer
            // moves more than 10 units; otherwise the release just resets.
            _isDragging = false;
            // The row is kept so the move, leave and up callbacks know a press is pending.
            _draggedItem = evt.currentTarget as VisualElement;

            // ЗАХВАТ МЫШИ!
            _draggedItem.CaptureMouse();

            // 3. Логика двойного клика (Запуск трека)
            float currentTime = Time.realtimeSinceStartup;

            // A double click needs the setting on, the same bound index as the previous press, and
            // less than 0.3 s of real time between them. Example: presses on row 4 at 12.00 s and
            // 12.25 s start the track. A second press at 12.40 s only records a new click.
            if (ApplicationData.doubleClickStartTracks && 
                _lastClickedData.HasValue &&
                _lastClickedData.Value.index == index && currentTime - _lastClickTime < DoubleClickTime)
            {
                // The mouse is still captured at this point; the following pointer-up reaches
                // `OnPointerUp`, which releases it through `ResetDrag`.
                StartTrack(path, itemRoot);
                // Clearing the record stops a third quick press from counting as a second double
                // click.
                _lastClickedData = null;
                evt.StopPropagation();
                return; 
            }

            // The last press is stored by path and bound index so the next press can be compared
            // with it.
            _lastClickedData = (path, index);
            _lastClickTime = currentTime;

            evt.StopPropagation();
        }
    }

    /// <summary>
    /// Обработчик движения мыши при перетаскивании расположения
    /// </summary>
    private void OnPointerMove(PointerMoveEvent evt)
    {
        // With no pending press, for example on plain hover, the reset only clears the flags.
        if (_draggedItem == null)
        {
            ResetDrag();
            return;
        }

        // Проверяем, начали ли мы перетаскивание (порог 10 пикселей)
        if (!_isDragging && Vector2.Distance(_dragStartPos, evt.position) > 10f)
        {
            // Both positions are panel coordinates, so the 10-unit threshold is in panel units,
            // not screen pixels.
            StartDrag(_draggedItem);
        }

        // Если перетаскиваем, обновляем позицию призрака
        if (_isDragging)
        {
            // The ghost follows the pointer; `UpdateDragGhostPosition` converts the position to
            // screen space.
            UpdateDragGhostPosition(evt.position);
        }
    }
    
    
    
    /// <summary>
    /// Получить все UI-элементы под заданной позицией курсора
    /// </summary>
    /// <param name="position">Позиция курсора на экране</param>
    /// <returns>Список GameObject с UI-компонентами под курсором</returns>
    public static List<GameObject> GetUIElementsUnderPosition(Vector2 position)
    {
        // Создаем временный PointerEventData для raycast
        var pointerEventData = new PointerEventData(EventSystem.current)
        {
            position = position
        };

        // Builds a throwaway pointer event at a screen position for the uGUI event system and
        // returns every object its raycasters hit there. `EventSystem.current` must exist.
        return GetUIElementsUnderPointer(pointerEventData);
    }

    /// <summary>
    /// Получить все UI-элементы под текущей позицией курсора из существующего PointerEventData
    /// </summary>
    /// <param name="pointerEventData">Данные события указателя</param>
    /// <returns>Список GameObject с UI-компонентами под курсором</returns>
    public static List<GameObject> GetUIElementsUnderPointer(PointerEventData pointerEventData)
    {
        // `RaycastAll` fills this list in the order the event system sorts its hits; that order is
        // kept in the result.
        var results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(pointerEventData, results);

        var uiElements = new List<GameObject>();
        // Only the GameObject of each hit is kept; distances and modules are dropped.
        foreach (var result in results)
        {
            uiElements.Add(result.gameObject);
        }

        return uiElements;
    }

    /// <summary>
    /// Обработчик отпускания кнопки мыши
    /// </summary>
    private void OnPointerUp(PointerUpEvent evt)
    {
        // A release without a pending press just clears the flags.
        if (_draggedItem == null)
        {
            ResetDrag();
            return;
        }

        // Проверяем, было ли перетаскивание или просто клик
        if (_isDragging)
        {
            // Если перетаскивали, выполняем действие
            CompleteDrag(evt);
        }

        // Сбрасываем состояние перетаскивания
        evt.StopPropagation();
        
        // `CompleteDrag` already resets; this second call finds `_draggedItem` null and only
        // clears the flags again. It also covers the plain-click case.
        ResetDrag();
    }

    /// <summary>
    /// Завершает перетаскивание и выполняет действие (добавление в плейлист)
    /// </summary>
    private void CompleteDrag(PointerUpEvent evt)
    {
        // The ghost is hidden whether or not the release lands on the side list.
        _currentDragGhost.SetActive(false);
        
        // Проверяем, был ли отпущен над плейлистом
        if (_listViewPlaylist.worldBound.Contains(evt.position))
        {
            // Получаем данные перетаскиваемого элемента
            if (_draggedItem.userData is ValueTuple<string, string, int, string> itemData)
            {
                // Collection rows add to the queue with an empty last argument. The order menu
                // passes the collection name there, and file drops pass none.
                var (path, name, index, created) = itemData;
                // Добавляем трек в плейлист
                AddToPlaylist(name, path, created, "");
            }
        }
        // Removes the `dragging` class from the source row and releases its capture.
        ResetDrag();
    }



    /// <summary>
    /// Обработчик покидания курсором области
    /// </summary>
    private void OnPointerLeave(PointerLeaveEvent evt)
    {
        // Leaving a row with no pending press resets. With a press pending, leaving does not
        // cancel it, and an active drag keeps the ghost on the pointer.
        if (_draggedItem == null)
        {
            ResetDrag();
            return;
        }

        // Before the threshold is crossed nothing moves; the drag can still start on a later move.
        if (_isDragging)
            UpdateDragGhostPosition(evt.position);
    }

    /// <summary>
    /// Начинает перетаскивание элемента с призраком
    /// </summary>
    private void StartDrag(VisualElement item)
    {
        // A row without the tuple never starts a drag; `_isDragging` stays false and each later
        // move tests the threshold again.
        if (item.userData is not ValueTuple<string, string, int, string> itemData) return;
        var (path, name, index, created) = itemData;

        // From now on `OnPointerMove` only moves the ghost, and `OnPointerUp` calls
        // `CompleteDrag`.
        _isDragging = true;

        
        
        // 2. Подготовка призрака
        _currentDragGhost.SetActive(true);
        // Устанавливаем контент призрака
        if (_dragGhostTexts.Length > 1)
        {
            // Same layout as the reorder ghost: the path goes in the second text and the name in
            // the first.
            _dragGhostTexts[1].text = path;
        }

        if (_dragGhostTexts.Length > 0)
        {
            _dragGhostTexts[0].text = name;
        }
        
        // Устанавливаем позицию призрака под курсором
        UpdateDragGhostPosition(_dragStartPos);
        
        // Подсвечиваем перетаскиваемый элемент
        item.AddToClassList("dragging");
    }

    /// <summary>
    /// Обновляет позицию призрака
    /// </summary>
    private void UpdateDragGhostPosition(Vector2 panelPosition)
    {
        // Without a ghost, position updates do nothing; the reorder path can still run in that
        // case.
        if (_currentDragGhost == null) return;

        // The ghost is a uGUI object whose transform position is in screen pixels, so the panel
        // point is scaled and its Y axis flipped. Example: `uiScale` 1.5, screen height 1080,
        // panel (100, 200) gives screen (150, 780).
        _currentDragGhost.transform.position = PanelToScreen(panelPosition);
    }

    /// <summary>
    /// Сбрасывает состояние перетаскивания
    /// </summary>
    private void ResetDrag()
    {
        // Shared by every collection pointer path. It undoes the `dragging` highlight and the
        // capture from `OnPointerDownEvent`.
        if (_draggedItem != null)
        {
            _draggedItem.RemoveFromClassList("dragging");
            _draggedItem.ReleaseMouse();
        }

        // Nulling the row makes move and up events without a new press fall into their reset
        // branches.
        _draggedItem = null;
        _isDragging = false;
    }

    /// <summary>
    /// Уничтожает призрак при уничтожении объекта
    /// </summary>
    private void OnDestroy()
    {
        // Убеждаемся, что призрак уничтожен
        if (_currentDragGhost != null)
        {
            // The ghost assigned in the inspector is destroyed together with this component.
            Destroy(_currentDragGhost);
        }
    }
    
    /* UI SCALE */

    public Vector2 PanelToScreen(Vector2 panelPosition)
    {
        // Panel Y grows downward from the top and screen Y grows upward from the bottom, hence the
        // subtraction. Example: scale 2, height 1080, (50, 100) gives (100, 880).
        return new Vector2(panelPosition.x * uiScale, Screen.height - panelPosition.y * uiScale);
    }
    
    /// <summary>
    /// Scales panel coordinates to pixels but keeps the top-left origin; the context menu methods
    /// flip Y themselves.
    /// </summary>
    public Vector2 PanelToScreenWithoutInverse(Vector2 panelPosition)
    {
        // Example: scale 1.25, panel (200, 80) gives (250, 100).
        return new Vector2(panelPosition.x * uiScale, panelPosition.y * uiScale);
    }
    
    /// <summary>
    /// Divides only by `uiScale`, with no flip, so the input must already have a top-left origin,
    /// like the drop point passed to `OnDragDrop`.
    /// </summary>
    public Vector2 ScreenToPanel(Vector2 screenPosition)
    {
        // Example: scale 1.5, screen (300, 150) gives panel (200, 100).
        return new Vector2(screenPosition.x / uiScale, screenPosition.y / uiScale);
    }

    /// <summary>
    /// Показывает контекстное меню для трека в списке очереди воспроизведения
    /// </summary>
    /// <param name="screenPosition">Позиция на экране, где нажата правая кнопка мыши</param>
    /// <param name="name">Название трека</param>
    /// <param name="path">Путь к файлу трека</param>
    /// <param name="item">Визуальный элемент, в котором нажата графа</param>
    private void ShowContextMenuPlaylistItem(Vector2 screenPosition, string name, string path, int index, VisualElement item)
    {
        // Создаем контекстное меню
        var menu = Instantiate(playlistItemContextMenuPrefab, dialogTransform);
        // Buttons are later taken in `GetComponentsInChildren` order: 0 closes, 1 plays and
        // removes, 2 moves up, 3 moves down, 4 removes. The indexes are not checked, so the prefab
        // must hold at least five buttons.
        var menuComponent = menu.GetComponent<PrefabContextMenu>();
        // Uses the English or Russian title, like every other text in this class.
        menuComponent.SetTitle(ApplicationData.ENGLISH ? "Queue" : "Очередь");
        // Only this queue menu calls `SetQueueOptions`; the order menu uses the same prefab
        // without it.
        menuComponent.SetQueueOptions(true);

        // Получаем rectTransform для установки позиции
        RectTransform menuRect = menu.GetComponent<RectTransform>();
        
        // Инвертируем Y-координату для правильного позиционирования
        float invertedY = Screen.height - screenPosition.y;
        // Y is flipped to bottom-origin screen space, then the menu is offset by a sixth of its
        // size. Example: click (400, 300), screen height 1080, menu 240×180 gives (440, 810).
        // `KeepOnScreen` then adjusts that point so the menu stays inside the screen.
        var position = new Vector2(screenPosition.x + menuRect.rect.width / 6, invertedY + menuRect.rect.height / 6)
        ;
        // Устанавливаем позицию меню
        menuRect.position = PrefabContextMenu.KeepOnScreen(menuRect, position);

        // Находим кнопки меню
        Button[] buttons = menu.GetComponentsInChildren<Button>();

        // Настраиваем обработчики событий для каждой кнопки
        // Кнопка 0: Закрить/back
        buttons[0].onClick.AddListener(() =>
        {
            // Уничтожаем меню при любом действии
            Destroy(menu);
        });
        
        // Starts the track, then drops it from the queue. Name, path and index are the values
        // captured when the menu opened.
        buttons[1].onClick.AddListener(() =>
        {
            // `item` is the queue row that was right-clicked; it is passed on with the path.
            StartTrack(path, item);

            // Removal uses the index captured at menu time together with name and path.
            RemoveTrackFromPlaylist(name, path, index);
            
            // Уничтожаем меню при любом действии
            Destroy(menu);
        });
        
        // Кнопка 2: Переместить вверх
        buttons[2].onClick.AddListener(() =>
        {
            // Перемещаем трек вверх
            MoveTrackUp(name, path);
            
            // Уничтожаем меню при любом действии
            Destroy(menu);
        });
        
        // Кнопка 3: Переместить вниз
        buttons[3].onClick.AddListener(async () =>
        {
            // Перемещаем трек вниз
            MoveTrackDown(name, path);
            
            // Уничтожаем меню при любом действии
            Destroy(menu);
        });
        
        // Кнопка 4: Удалить из плейлиста
        buttons[4].onClick.AddListener(() =>
        {
            // Removes without playing, using the same captured values as button 1.
            RemoveTrackFromPlaylist(name, path, index);
            
            // Уничтожаем меню при любом действии
            Destroy(menu);
        });
    }

    /// <summary>
    /// Показывает контекстное меню для трека в Заказе
    /// </summary>
    /// <param name="screenPosition">Позиция на экране, где нажата правая кнопка мыши</param>
    /// <param name="name">Название трека</param>
    /// <param name="path">Путь к файлу трека</param>
    /// <param name="index">Индекс трека в списке заказа</param>
    /// <param name="teamName">Имя коллекции, в которой находится трек</param>
    private void ShowContextMenuOrderItem(Vector2 screenPosition, string name, string path, int index, string teamName)
    {
        // Создаем контекстное меню для Заказа
        var menu = Instantiate(playlistItemContextMenuPrefab, dialogTransform);
        // Reuses the queue menu prefab for the order list. Unlike the queue menu, every button
        // access is guarded by a length check, so a prefab with fewer buttons just loses the later
        // actions.
        var menuComponent = menu.GetComponent<PrefabContextMenu>();
        // Only the title changes here; the labels of buttons 0, 2, 3 and 4 stay as the prefab has
        // them.
        menuComponent.SetTitle(ApplicationData.ENGLISH ? "Order" : "Заказ");
        
        // Получаем rectTransform для установки позиции
        RectTransform menuRect = menu.GetComponent<RectTransform>();
        
        // Инвертируем Y-координату для правильного позиционирования
        float invertedY = Screen.height - screenPosition.y;
        // Same placement rule as the queue menu: Y flipped, offset by a sixth of the menu size,
        // then kept on screen.
        var position = new Vector2(screenPosition.x + menuRect.rect.width / 6, invertedY + menuRect.rect.height / 6);
        // Устанавливаем позицию меню
        menuRect.position = PrefabContextMenu.KeepOnScreen(menuRect, position);

        // Находим кнопки меню
        Button[] buttons = menu.GetComponentsInChildren<Button>();
        
        // Переименовываем кнопки для Заказа
        // Кнопка 1 должна быть "Добавить в очередь" вместо обычного "Воспроизвести"
        if (buttons.Length > 1)
        {
            // Получаем компонент TextMeshProUGUI из кнопки
            var button1Text = buttons[1].GetComponentInChildren<TextMeshProUGUI>();
            // Button 1 is relabelled because its action below moves the track to the queue instead
            // of playing it.
            if (button1Text != null)
            {
                // Переименовываем кнопку
                button1Text.text = ApplicationData.ENGLISH ? "Add to Queue" : "Добавить в очередь";
            }
        }

        // Настраиваем обработчики событий для каждой кнопки
        // Кнопка 0: Закрыть/back
        if (buttons.Length > 0)
        {
            // Closes the menu without changing anything.
            buttons[0].onClick.AddListener(() =>
            {
                // Уничтожаем меню при любом действии
                Destroy(menu);
            });
        }
        
        // Обработчик для Кнопки 1: "Добавить в очередь" (переименованная кнопка "Воспроизвести")
        if (buttons.Length > 1)
        {
            // Moves the track from the order list to the queue. The collection name travels along,
            // so the queue row shows it after a dash (see `BindPlaylistItem`).
            buttons[1].onClick.AddListener(() =>
            {
                // Добавляем выбранный трек в очередь воспроизведения
                AddToPlaylist(name, path, null, teamName);
                
                // Удаляем трек из Заказа
                RemoveTrackFromOrder(name, path, index);
                
                // Уничтожаем меню при любом действии
                Destroy(menu);
            });
        }
        
        // Обработчик для Кнопки 2: Переместить вверх
        if (buttons.Length > 2)
        {
            // Swaps the track with its predecessor in `_allTracksOrder` and keeps the side list on
            // the order view.
            buttons[2].onClick.AddListener(() =>
            {
                // Перемещаем трек вверх в списке Заказа
                MoveTrackOrderUp(name, path);
                
                // Уничтожаем меню при любом действии
                Destroy(menu);
            });
        }
        
        // Обработчик для Кнопки 3: Переместить вниз
        if (buttons.Length > 3)
        {
            // Swaps the track with its successor in `_allTracksOrder`.
            buttons[3].onClick.AddListener(() =>
            {
                // Перемещаем трек вниз в списке Заказа
                MoveTrackOrderDown(name, path);
                
                // Уничтожаем меню при любом действии
                Destroy(menu);
            });
        }
        
        // Обработчик для Кнопки 4: Удалить из Заказа
        if (buttons.Length > 4)
        {
            // Removes from the order list only; nothing is added to the queue.
            buttons[4].onClick.AddListener(() =>
            {
                // Удаляем трек из Заказа
                RemoveTrackFromOrder(name, path, index);
                
                // Уничтожаем меню при любом действии
                Destroy(menu);
            });
        }
    }

    /// <summary>
    /// Перемещает трек вверх в списке очереди
    /// </summary>
    /// <param name="name">Название трека</param>
    /// <param name="path">Путь к файлу трека</param>
    private void MoveTrackUp(string name, string path)
    {
        // Ищем индекс трека в очереди по названию и пути
        int currentIndex = _allTracksPlaylist.FindIndex(track => track.name == name && track.path == path);
        
        // Если трек найден и он не первый в списке
        if (currentIndex > 0)
        {
            // Меняем местами с предыдущим треком
            var temp = _allTracksPlaylist[currentIndex - 1];
            // Swaps with the previous entry. `FindIndex` matches on name and path, so with
            // duplicates only the first match moves. Example: [A,B,C] moving C gives [A,C,B], and
            // selection goes to index 1.
            _allTracksPlaylist[currentIndex - 1] = _allTracksPlaylist[currentIndex];
            _allTracksPlaylist[currentIndex] = temp;
            
            // Обновляем отображение списка
            _listViewPlaylist.itemsSource = null;
            // Setting the source to null and back to the same list object makes the ListView
            // rebind every row, because its source reference would otherwise be unchanged.
            _listViewPlaylist.itemsSource = _allTracksPlaylist;
            
            // Выбираем перемещенный трек
            _listViewPlaylist.selectedIndex = currentIndex - 1;
        }
    }
    
    /// <summary>
    /// Same swap as `MoveTrackUp`, applied to `_allTracksOrder`. Rebinding also switches the side
    /// list to the order view.
    /// </summary>
    private void MoveTrackOrderUp(string name, string path)
    {
        // Ищем индекс трека в Заказе по названию и пути
        int currentIndex = _allTracksOrder.FindIndex(track => track.name == name && track.path == path);
        
        // Если трек найден и он не первый в списке
        if (currentIndex > 0)
        {
            // Меняем местами с предыдущим треком
            var temp = _allTracksOrder[currentIndex - 1];
            _allTracksOrder[currentIndex - 1] = _allTracksOrder[currentIndex];
            _allTracksOrder[currentIndex] = temp;
            
            // Обновляем отображение списка
            _listViewPlaylist.itemsSource = null;
            // Rebinding to the order list also refreshes every row number, since
            // `BindPlaylistItem` numbers rows from their index.
            _listViewPlaylist.itemsSource = _allTracksOrder;
            
            // Выбираем перемещенный трек
            _listViewPlaylist.selectedIndex = currentIndex - 1;
        }
    }
    

    /// <summary>
    /// Перемещает трек вниз в списке очереди
    /// </summary>
    /// <param name="name">Название трека</param>
    /// <param name="path">Путь к файлу трека</param>
    private void MoveTrackDown(string name, string path)
    {
        // Ищем индекс трека в очереди по названию и пути
        int currentIndex = _allTracksPlaylist.FindIndex(track => track.name == name && track.path == path);
        
        // Если трек найден и он не последний в списке
        if (currentIndex >= 0 && currentIndex < _allTracksPlaylist.Count - 1)
        {
            // Меняем местами со следующим треком
            var temp = _allTracksPlaylist[currentIndex + 1];
            // Swaps with the next entry. Example: [A,B,C] moving B gives [A,C,B], and selection
            // goes to index 2. The last entry, or a missing one (-1), fails the condition and
            // nothing changes.
            _allTracksPlaylist[currentIndex + 1] = _allTracksPlaylist[currentIndex];
            _allTracksPlaylist[currentIndex] = temp;
            
            // Обновляем отображение списка
            _listViewPlaylist.itemsSource = null;
            // Same null-then-list rebinding as in `MoveTrackUp`.
            _listViewPlaylist.itemsSource = _allTracksPlaylist;
            
            // Выбираем перемещенный трек
            _listViewPlaylist.selectedIndex = currentIndex + 1;
        }
    }

    /// <summary>
    /// Order-list counterpart of `MoveTrackDown`, with the same bounds rule.
    /// </summary>
    private void MoveTrackOrderDown(string name, string path)
    {
        // Ищем индекс трека в Заказе по названию и пути
        int currentIndex = _allTracksOrder.FindIndex(track => track.name == name && track.path == path);
        
        // Если трек найден и он не последний в списке
        if (currentIndex >= 0 && currentIndex < _allTracksOrder.Count - 1)
        {
            // Меняем местами со следующим треком
            var temp = _allTracksOrder[currentIndex + 1];
            // The first match by name and path swaps with its successor.
            _allTracksOrder[currentIndex + 1] = _allTracksOrder[currentIndex];
            _allTracksOrder[currentIndex] = temp;
            
            // Обновляем отображение списка
            _listViewPlaylist.itemsSource = null;
            _listViewPlaylist.itemsSource = _allTracksOrder;
            
            // Выбираем перемещенный трек
            _listViewPlaylist.selectedIndex = currentIndex + 1;
        }
    }

    /// <summary>
    /// Показывает контекстное меню для трека
    /// </summary>
    /// <param name="screenPosition">Позиция на экране, где нажата правая кнопка мыши</param>
    /// <param name="name">Название трека</param>
    /// <param name="path">Путь к файлу трека</param>
    /// <param name="created">Дата создания</param>
    private void ShowContextMenu(Vector2 screenPosition, string name, string path, string created,
        VisualElement item)
    {
        // Создаем контекстное меню
        string menuName = name ?? "";
        // Null arguments become empty strings, so the handlers below, `EndsWith` and the favourite
        // check all work on strings. The copies are what the button closures capture.
        string menuPath = path ?? "";
        string menuCreated = created ?? "";
        // The row element is captured so the favourite toggle can repaint its star if the row is
        // still bound to this path.
        var menuItem = item;
        
        // Buttons are used by position: 0 folder, 1 order, 2 favourite, 3 delete, 4 metadata, 5
        // copy, 6 QR code, 7 start, 8 lyrics, 9 editor. None of these indexes are checked, so the
        // prefab must hold at least ten buttons.
        var menu = Instantiate(contextMenuPrefab, dialogTransform);
        // Получаем размеры меню
        RectTransform menuRect = menu.GetComponent<RectTransform>();

        // Инвертируем Y-координату для правильного позиционирования
        float invertedY = Screen.height - screenPosition.y;
        // Same placement as the other menus: Y flipped, offset by a sixth of the menu size,
        // clamped by `KeepOnScreen`.
        var position = new Vector2(screenPosition.x + menuRect.rect.width / 6, invertedY + menuRect.rect.height / 6)
        ;
        // Устанавливаем позицию меню
        menuRect.position = PrefabContextMenu.KeepOnScreen(menuRect, position);

        // Находим кнопки меню
        buttons = menu.GetComponentsInChildren<Button>();
        
        // Decides which favourite label the menu shows, based on whether the path is already in
        // the favourites list.
        bool haveFavourite = _allTracksFavourite.list.Any(r => r.path == menuPath);
        menu.GetComponent<PrefabContextMenu>().FavChange(haveFavourite);
        
        // The start button is shown here and hidden again below for web paths, so its final state
        // depends only on the path.
        buttons[7].gameObject.SetActive(true);

        
        // Настраиваем обработчики событий для каждой кнопки
        buttons[0].onClick.AddListener(() =>
        {
            // Opens the file's folder with the file selected, then closes the menu.
            ShowInFolder(menuPath);
            Destroy(menu);
        });
        
        // For web paths, button 1 only explains that ordering is not available. For other paths it
        // asks for confirmation, and OK passes the track to `SendTeamTrackToStudio`.
        buttons[1].onClick.AddListener(() =>
        {
            // The menu is destroyed first, so only the dialog remains on screen.
            Destroy(menu);
            
            if (IsWebPath(menuPath))
            {
                // `InitDialog` registers the new dialog as current; both of its buttons destroy it
                // through that reference.
                Dialog dialog = InitDialog("information", $"{menuName}",  ApplicationData.ENGLISH ? "This is a queue function only for track tracks." : "Это функция очереди только для треков треков.");
        
                dialog.okButton.onClick.AddListener(() =>
                {
                    Destroy(ApplicationData.currentDialog);
                });
        
                dialog.cancelButton.onClick.AddListener(() =>
                {
                    Destroy(ApplicationData.currentDialog);
                });
            }
            else
            {
                // The confirmation repeats the track name as the question.
                Dialog dialog = InitDialog("information", $"{menuName}", $"{(ApplicationData.ENGLISH ? "Actually asked: " : "Фактически спросил: ")}{menuName}?");
        
                dialog.okButton.onClick.AddListener(async () =>
                {
                    // Ordering looks the track up by name in the open collection, not by the
                    // captured path.
                    SendTeamTrackToStudio(menuName);
                    Destroy(ApplicationData.currentDialog);
                
                });
                
                dialog.cancelButton.onClick.AddListener(() =>
                {
                    Destroy(ApplicationData.currentDialog);
                });
            }
        });
        
        // Toggles the favourite: the list, the star on the captured row and the Favourites table.
        buttons[2].onClick.AddListener(() =>
        {
            AddTrackToFavourite(menuName, menuPath, menuItem);
            Destroy(menu);
        });
        
        // Deleting asks first; the track is removed only when OK is pressed.
        buttons[3].onClick.AddListener(() =>
        {
            Destroy(menu);

            Dialog dialog = InitDialog("information", $"{menuName}",  $"{(ApplicationData.ENGLISH ? "Confirm deletion " : "Подтвердить удаление ")}{menuName}?");
        
            dialog.okButton.onClick.AddListener(async () =>
            {
                // Deletes from the table of the collection that is open when OK is pressed.
                DeleteTrack(menuName, menuPath);
                Destroy(ApplicationData.currentDialog);
            });
        
            dialog.cancelButton.onClick.AddListener(() =>
            {
                Destroy(ApplicationData.currentDialog);
            });
        });
        
        // For web paths, button 4 shows a notice. For other paths it builds a `TrackInfo` from the
        // captured creation text, collection name, name and path, and waits until `loadComplete`
        // is set before showing its dialog. The menu stays open during that wait and is destroyed
        // afterwards.
        buttons[4].onClick.AddListener(async () =>
            {
                if (IsWebPath(menuPath))
                {
                    Dialog dialog = InitDialog("information", $"{menuName}",  ApplicationData.ENGLISH ? "This is a track metadata panel only for track tracks." : "Это панель метаданных трека только для треков.");
        
                    dialog.okButton.onClick.AddListener(() =>
                    {
                        Destroy(ApplicationData.currentDialog);
                    });
        
                    dialog.cancelButton.onClick.AddListener(() =>
                    {
                        Destroy(ApplicationData.currentDialog);
                    }); 
                }
                else
                {
                    // The collection name comes from the first global collection that holds this
                    // path, or "" when none does.
                    var teamName = TeamName(menuPath);
                    TrackInfo trackInfo = new TrackInfo(menuCreated, teamName, menuName, menuPath);
                    // `WaitUntil` checks the flag once per frame until loading reports completion.
                    await UniTask.WaitUntil(() => trackInfo.loadComplete);
                    if (trackInfo != null) trackInfo.StartDialog();
                }
                Destroy(menu);
                
            }); 
        
        // For web paths, button 5 shows a notice. For other paths it copies the file to a folder
        // the user picks.
        buttons[5].onClick.AddListener(() =>
        { 
            if (IsWebPath(menuPath))
            {
                Dialog dialog = InitDialog("information", $"{menuName}",  ApplicationData.ENGLISH ? "This is a function that only works for track tracks." : "Это функция, которая работает только для треков треков.");
        
                dialog.okButton.onClick.AddListener(() =>
                {
                    Destroy(ApplicationData.currentDialog);
                });
        
                dialog.cancelButton.onClick.AddListener(() =>
                {
                    Destroy(ApplicationData.currentDialog);
                });
            }
            else
            {
                // Cover extraction starts on the thread pool now, so it runs while the folder
                // dialog is open.
                DownloadTrack(menuPath, TrackCoverAsync(menuPath));
            }
            Destroy(menu);
        }); 

        // Web paths get the QR button and lose the start button; local paths keep start and hide
        // the QR button.
        if (IsWebPath(menuPath))
        {
            buttons[7].gameObject.SetActive(false);
            buttons[6].onClick.AddListener(() =>
            {
                // Показываем окно с QR-кодом
                var qrCodePopup = Instantiate(qrCodePopupPrefab, dialogTransform);
                // The popup is given the web path itself.
                qrCodePopup.GetComponent<PrefabQRCodeDialog>().Initialize(menuPath);
                // Registering the popup as current means the next row press (or another dialog)
                // destroys it.
                ApplicationData.currentDialog = qrCodePopup;
                Destroy(menu);
            });
        }
        else
        {
            buttons[6].gameObject.SetActive(false);
        }
        
        
        // Кнопка 7: запуск трека
        buttons[7].onClick.AddListener(() =>
        {
            // The menu is destroyed before the track starts; `item` is the right-clicked
            // collection row.
            Destroy(menu);
            StartTrack(menuPath, item);
        }); 
        
        // --- ЛОГИКА ПРОВЕРКИ LYRICS (ТОЛЬКО ЧЕРЕЗ TAGLIB) ---
        bool haveVocalizeLRC = false;
    
        // Only names ending in "mp3" are checked for lyrics; other files hide button 8 below.
        if (menuPath.EndsWith("mp3", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // TagLib reads the tag synchronously on the main thread while the menu is built.
                var file = TagLib.File.Create(menuPath);
                
                // Проверяем, есть ли Tag и Lyrics, и есть ли в них наш маркер
                haveVocalizeLRC = file != null && file.Tag != null && HasVocalizeLyricsHeader(file.Tag.Lyrics);
                
                // Обновляем кэш, чтобы визуальные элементы знали актуальный статус
                SetMp3VocalizeLyricsCache(menuPath, haveVocalizeLRC);

                // Only a lyrics tag with the recognised header changes the label; otherwise button
                // 8 keeps its prefab text.
                if (haveVocalizeLRC)
                {
                    // When lyrics with the header are present, the same button is relabelled to
                    // clear them.
                    buttons[8].gameObject.GetComponentInChildren<TextMeshProUGUI>().text = ApplicationData.ENGLISH ? "Clear LRC" : "Очистить LRC";
                }
            }
            catch (Exception ex)
            {
                // On a read failure the cached flag is dropped, so the next bind reads the file
                // again, and the button keeps its default label.
                InvalidateMp3VocalizeLyricsCache(menuPath);
                Debug.LogWarning($"Failed to read MP3 lyrics state from {menuPath}: {ex.Message}");
            }
        }
        else 
        {
            // The button is hidden, but the listener below is still attached.
            buttons[8].gameObject.SetActive(false);
        }

        // Кнопка 8: очистить LRC или создать его в NeuroCreator
        buttons[8].onClick.AddListener(() => ClearOrCreateVocalizeLrc(menu, menuItem, menuPath, haveVocalizeLRC));

        // Button 9 opens the editor for timed lyrics: an .lrc file or an mp3 with the header.
        buttons[9].gameObject.SetActive(haveVocalizeLRC || menuPath.EndsWith(".lrc", StringComparison.OrdinalIgnoreCase));
        // Button 9 is shown for .lrc files and for mp3s whose lyrics carry the header; the editor
        // gets the raw path.
        buttons[9].onClick.AddListener(() =>
        {
            OpenKaraokeEditor(menuPath);
            Destroy(menu);
        }); 
    }

    /// <summary>
    /// Opens the package editor on a file. The editor must already exist in the scene; passing true
    /// lets `FindObjectOfType` find it while inactive. The editor object and its canvas are
    /// activated before `OpenFromPath` is called.
    /// </summary>
    public void OpenKaraokeEditor(string filePath)
    {
        VocalizePackageEditor editor = FindObjectOfType<VocalizePackageEditor>(true);
        if (editor == null)
        {
            // Without an editor in the scene, only an error is logged and nothing opens.
            Debug.LogError($"{ApplicationData.ProductName}" + "PackageEditor not found in scene.");
            return;
        }

        // Activating before `OpenFromPath` means the editor is live when it receives the path.
        editor.gameObject.SetActive(true);
        if (editor.canvas != null)
            editor.canvas.gameObject.SetActive(true);

        editor.OpenFromPath(filePath);
    }

    /// <summary>
    /// Coroutine that spins a label's content as a busy marker. The text moves into a child label
    /// that rotates every frame while it has a parent. The loop ends when the rotator is detached,
    /// or when the coroutine is stopped, as `SetCollectionOnlineLabelStatus` does.
    /// </summary>
    private IEnumerator SmoothRotate(Label label, float speed = 180f)
    {
        // A null label ends the coroutine at once.
        if (label == null) yield break;

        // An existing rotator is reused, so starting again on the same label never stacks
        // children.
        Label rotator = label.Q<Label>(BusyRotatorLabelName);
        if (rotator == null)
        {
            rotator = new Label
            {
                name = BusyRotatorLabelName
            };
            // The rotator ignores picking, so presses reach the row under it and keep the row's
            // pointer handling.
            rotator.pickingMode = PickingMode.Ignore;
            // Absolute position with all four offsets at zero stretches the rotator over the
            // label's box.
            rotator.style.position = Position.Absolute;
            rotator.style.left = 0;
            rotator.style.right = 0;
            rotator.style.top = 0;
            rotator.style.bottom = 0;
            // Centred text combined with the stretched box puts the spin centre at the middle of
            // the label.
            rotator.style.unityTextAlign = TextAnchor.MiddleCenter;
            // Overflow stays visible so rotated corners are not clipped by the rotator's own box.
            rotator.style.overflow = Overflow.Visible;
            rotator.style.whiteSpace = WhiteSpace.NoWrap;
            // Margins and padding are cleared so the rotator box matches the label exactly.
            rotator.style.marginLeft = 0;
            rotator.style.marginRight = 0;
            rotator.style.marginTop = 0;
            rotator.style.marginBottom = 0;
            rotator.style.paddingLeft = 0;
            rotator.style.paddingRight = 0;
            rotator.style.paddingTop = 0;
            rotator.style.paddingBottom = 0;
            // The rotator is added as a child of the label being spun.
            label.Add(rotator);
        }

        // An empty label spins a ↻ glyph; otherwise its own text, for example a collection name,
        // spins.
        rotator.text = string.IsNullOrEmpty(label.text) ? "↻" : label.text;
        // The label's own text is cleared so the content is not shown twice.
        label.text = "";
        float angle = 0f;

        // Runs while the rotator is attached; detaching it from its parent ends the coroutine on
        // the next frame.
        while (rotator.parent != null)
        {
            // The speed is in degrees per second. At 180 and 60 fps each frame adds 3°, and the
            // modulo keeps the angle in [0, 360).
            angle = (angle + speed * Time.deltaTime) % 360f;
            // Only Z rotation is used, so the text turns in the plane of the screen.
            rotator.transform.rotation = Quaternion.Euler(0, 0, angle);
            // Yields one frame between steps.
            yield return null;
        }
    }
    /* ЭКРАН КОЛЛЕКЦИИ */

    private const string AllTracksTableName = "Tracks";
    /// <summary>
    /// Name of the SQL table holding favourite tracks.
    /// </summary>
    private const string FavouritesTableName = "Favourites";
    /// <summary>
    /// Child name used to find the rotator again on the same label.
    /// </summary>
    private const string BusyRotatorLabelName = "busy-rotator";
    /// <summary>
    /// Maximum real-time gap, in seconds, between two presses on the same row for a double click.
    /// </summary>
    private const float DoubleClickTime = 0.3f;
    /// <summary>
    /// Shared `fixedItemHeight` of the collection table and the side list.
    /// </summary>
    private const float CollectionItemHeight = 28f;
    /// <summary>
    /// Lowercase extensions with a leading dot; `OnDragDrop` lowercases each file's extension
    /// before testing membership.
    /// </summary>
    public static readonly string[] SupportedTrackExtensions = { ".kfn", ".vkz", ".cdg", ".mp4", ".lrc", ".mp3" };

    /// <summary>
    /// Prefab turned into dialogs by `InitDialog`.
    /// </summary>
    [SerializeField] private GameObject dialogPrefab;
    /// <summary>
    /// Prefab for the ten-button track menu.
    /// </summary>
    [SerializeField] private GameObject contextMenuPrefab;
    /// <summary>
    /// Prefab shared by the queue and order menus.
    /// </summary>
    [SerializeField] private GameObject playlistItemContextMenuPrefab;
    /// <summary>
    /// Prefab for the QR code popup shown for web paths.
    /// </summary>
    [SerializeField] private GameObject qrCodePopupPrefab;
    [SerializeField] private GameObject prefabFormAddExt;
    /// <summary>
    /// Parent transform for dialogs, menus and popups.
    /// </summary>
    [SerializeField] private Transform dialogTransform;
    [SerializeField] private GameObject settingsGameObject;
    /// <summary>
    /// One ghost serves both the collection drag and the queue reorder; it is destroyed in
    /// `OnDestroy`.
    /// </summary>
    [SerializeField] private GameObject _currentDragGhost;
    /// <summary>
    /// Text slot 0 receives the track name, slot 1 the path.
    /// </summary>
    [SerializeField] private TMP_Text[] _dragGhostTexts;
    /// <summary>
    /// Cursor shown while a filter operation runs.
    /// </summary>
    [SerializeField] private Texture2D collectionWaitCursor;

    /// <summary>
    /// Root of the UIDocument, set in `BuildCollectionScreen`.
    /// </summary>
    private VisualElement _root;
    /// <summary>
    /// Table of the open collection; its source is a list of (name, path, created) tuples.
    /// </summary>
    private ListView _listViewCollection;
    /// <summary>
    /// Side list whose source is either `_allTracksPlaylist` or `_allTracksOrder`.
    /// </summary>
    private ListView _listViewPlaylist;
    /// <summary>
    /// Row of collection tabs refilled by `RefreshCollectionTabs`.
    /// </summary>
    private VisualElement _collectionTabs;
    /// <summary>
    /// Header labels in the order Name, Source, Type, Online, Content, Favourite.
    /// `UpdateCollectionHeaderTitles` maps index i to the sort column with value i + 1.
    /// </summary>
    private readonly List<Label> _collectionHeaderLabels = new List<Label>();
    /// <summary>
    /// Every row ever made by `MakeCollectionItem`; recycled rows without a parent are skipped when
    /// refreshing.
    /// </summary>
    private readonly List<VisualElement> _collectionRows = new List<VisualElement>();
    /// <summary>
    /// Current search text, reused whenever the table is refreshed.
    /// </summary>
    private string _collectionSearchText = "";

    /// <summary>
    /// Collection row pressed with the left button, with the mouse captured; null when no press is
    /// pending.
    /// </summary>
    private VisualElement _draggedItem;
    /// <summary>
    /// Queue row pressed with the left button, with the mouse captured; null when no reorder is
    /// pending.
    /// </summary>
    private VisualElement _playlistDraggedItem;
    /// <summary>
    /// Panel position of the last collection press, used for the drag threshold and the first ghost
    /// position.
    /// </summary>
    private Vector2 _dragStartPos;
    /// <summary>
    /// Panel position of the last queue press, used the same way for reordering.
    /// </summary>
    private Vector2 _playlistDragStartPos;
    /// <summary>
    /// True once a collection drag has passed the threshold and shows the ghost.
    /// </summary>
    private bool _isDragging;
    /// <summary>
    /// True once a queue reorder has passed the threshold and shows the ghost.
    /// </summary>
    private bool _isPlaylistReorderDragging;
    /// <summary>
    /// Path and bound index of the previous press, compared for double clicks; null after a double
    /// click.
    /// </summary>
    private (string path, int index)? _lastClickedData;
    /// <summary>
    /// Real time of the previous press, in seconds since startup.
    /// </summary>
    private float _lastClickTime;

    /// <summary>
    /// Collection shown in the table, chosen through `SelectCollection`.
    /// </summary>
    private SQL.Playlist _currentCollection;
    /// <summary>
    /// All-tracks table, loaded first at startup.
    /// </summary>
    private SQL.Playlist _allTracksCollection;
    /// <summary>
    /// Favourites table; its list drives the star column and the favourite lookup.
    /// </summary>
    private SQL.Playlist _allTracksFavourite;
    private string connectionString;
    private UnityEngine.Networking.UnityWebRequest _activeRequest;
    /// <summary>
    /// Buttons of the most recently opened track menu.
    /// </summary>
    private Button[] buttons;

    /// <summary>
    /// Counters that let a newer operation tell it has replaced an older one.
    /// </summary>
    private int _collectionOperationVersion;
    /// <summary>
    /// Bumped for every search so an older search can see that a newer one exists.
    /// </summary>
    private int _collectionSearchVersion;
    /// <summary>
    /// Bumped by `BeginCollectionFilterOperation`; only the matching completion restores the status
    /// and cursor.
    /// </summary>
    private int _collectionFilterOperationVersion;
    private bool _isCollectionFilterOperationRunning;
    /// <summary>
    /// No sort column at start, which keeps the stored order.
    /// </summary>
    private CollectionSortColumn _collectionSortColumn = CollectionSortColumn.None;
    /// <summary>
    /// Set when the side list shows the order list, cleared by `ShowPlaylist`.
    /// </summary>
    private bool _isListViewOrderInitialized;
    private bool _downloadQueueRunning;
    private bool _isUpdatingAllPlaylists;

    /// <summary>
    /// Registers this controller globally and copies the SQL connection string before any `Start`
    /// runs.
    /// </summary>
    private void Awake()
    {
        ApplicationData.collectionController = this;
        connectionString = SQL.connectionString;
    }

    /// <summary>
    /// The screen is built synchronously, so the lists exist before the asynchronous load fills
    /// them.
    /// </summary>
    private void Start()
    {
        BuildCollectionScreen();
        // `Forget` runs the load without awaiting it; `Start` returns while tables are still being
        // read.
        LoadCollectionsAsync().Forget();
    }

    /// <summary>
    /// Builds every element in code with absolute positions in panel units: search field at the
    /// top, tabs, sortable header, collection table below, and the side list on the right starting
    /// at x 1220.
    /// </summary>
    private void BuildCollectionScreen()
    {
        _root = GetComponent<UIDocument>().rootVisualElement;

        var search = new TextField { name = "collection-search" };
        SetRect(search, 0, 4, 600, 32);
        // Each keystroke stores the text and starts a search with a fresh version number.
        search.RegisterValueChangedCallback(evt =>
        {
            _collectionSearchText = evt.newValue ?? "";
            SearchTracksAsync(_collectionSearchText, ++_collectionSearchVersion).Forget();
        });
        _root.Add(search);

        _collectionTabs = new VisualElement { name = "collection-tabs" };
        _collectionTabs.style.flexDirection = FlexDirection.Row;
        SetRect(_collectionTabs, 0, 40, 1200, 30);
        _root.Add(_collectionTabs);

        var header = new VisualElement { name = "collection-header" };
        header.style.flexDirection = FlexDirection.Row;
        SetRect(header, 0, 74, 1200, 28);
        // This column order must match the labels made by `MakeCollectionItem` and the title order
        // in `UpdateCollectionHeaderTitles`.
        var columns = new[] { CollectionSortColumn.Name, CollectionSortColumn.Source, CollectionSortColumn.Type, CollectionSortColumn.Online, CollectionSortColumn.Content, CollectionSortColumn.Favourite };
        foreach (var column in columns)
        {
            var label = new Label { name = column.ToString().ToLowerInvariant() + "-header" };
            label.style.width = GetCollectionColumnWidth(column);
            label.style.borderRightWidth = 1;
            label.style.borderRightColor = CollectionColumnDividerColor;
            // Left presses on a header sort by that column. Example: pressing Type while sorted by
            // Name switches to Type ascending; pressing Type again switches to descending.
            label.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Other buttons leave the sort unchanged.
                if (evt.button != 0) return;
                // Повторный клик по тому же столбцу меняет направление
                if (_collectionSortColumn == column) _collectionSortAscending = !_collectionSortAscending;
                else
                {
                    _collectionSortColumn = column;
                    _collectionSortAscending = true;
                }
                // The arrows are updated before the table is refreshed through a new search.
                UpdateCollectionHeaderTitles();
                InitializeListViewCollection();
            });
            // Labels are stored in creation order, which is the column order above.
            _collectionHeaderLabels.Add(label);
            header.Add(label);
        }
        _root.Add(header);

        // Rows are made and bound through the collection callbacks; single selection is what
        // `OnPointerDownEvent` sets.
        _listViewCollection = new ListView
        {
            name = "collection-list",
            fixedItemHeight = CollectionItemHeight,
            selectionType = SelectionType.Single,
            makeItem = MakeCollectionItem,
            bindItem = BindCollectionItem
        };
        // The table gets a bottom border in the shared border colour.
        _listViewCollection.style.borderBottomWidth = 1;
        _listViewCollection.style.borderBottomColor = CollectionTableBorderColor;
        SetRect(_listViewCollection, 0, 104, 1200, 946);
        _root.Add(_listViewCollection);

        // The side list uses the same row height but its own row factory and binder.
        _listViewPlaylist = new ListView
        {
            name = "playlist-list",
            fixedItemHeight = CollectionItemHeight,
            selectionType = SelectionType.Single,
            makeItem = MakePlaylistItem,
            bindItem = BindPlaylistItem
        };
        // Placed to the right of the table and taller, starting at y 44 instead of 104.
        SetRect(_listViewPlaylist, 1220, 44, 680, 1006);
        _root.Add(_listViewPlaylist);

        // Header titles are written once after all labels exist.
        UpdateCollectionHeaderTitles();
        // The side list starts on the queue.
        ShowPlaylist();
    }

    /// <summary>
    /// Absolutely positions an element with left, top, width and height in panel units.
    /// </summary>
    private static void SetRect(VisualElement element, float left, float top, float width, float height)
    {
        element.style.position = Position.Absolute;
        element.style.left = left;
        element.style.top = top;
        element.style.width = width;
        element.style.height = height;
    }

    /// <summary>
    /// Maps a column to its width field; `None` falls through to the favourite width along with
    /// `Favourite`.
    /// </summary>
    private float GetCollectionColumnWidth(CollectionSortColumn column)
    {
        switch (column)
        {
            case CollectionSortColumn.Name: return _collectionNameColumnWidth;
            case CollectionSortColumn.Source: return _collectionSourceColumnWidth;
            case CollectionSortColumn.Type: return _collectionTypeColumnWidth;
            case CollectionSortColumn.Online: return _collectionOnlineColumnWidth;
            case CollectionSortColumn.Content: return _collectionContentColumnWidth;
            default: return _collectionFavouriteColumnWidth;
        }
    }

    /// <summary>
    /// Коллекции загружаются по очереди: помощники SQL пропускают вызов, пока база занята.
    /// </summary>
    private async UniTask LoadCollectionsAsync()
    {
        // Sets a status line before the sequence of table reads.
        SetStatus("Loading collections...", "Загрузка коллекций...");

        // The all-tracks table is created before it is read.
        CreateDatabase(AllTracksTableName);
        // Each read waits until the database is free and repeats until a list comes back.
        _allTracksCollection = new SQL.Playlist(new SQL.PlaylistInfo(AllTracksTableName, 0), await ReadTableAsync(AllTracksTableName));
        _allTracksFavourite = new SQL.Playlist(new SQL.PlaylistInfo(FavouritesTableName, 0), await ReadTableAsync(FavouritesTableName));

        List<SQL.PlaylistInfo> infos;
        // Repeats until `PlaylistsInfo` returns a list, waiting each time for its own busy flag.
        do
        {
            await UniTask.WaitUntil(() => !SQL.PlaylistsInfo.isBusy);
            await SQL.PlaylistsInfo.CreateTable();
            infos = await SQL.PlaylistsInfo.GetAllPlaylistsInfo();
        } while (infos == null);
        // The global list is cleared and refilled in database order, one table read per
        // collection.
        ApplicationData.globalKaraokeLists.Clear();
        foreach (var info in infos)
            ApplicationData.globalKaraokeLists.Add(new SQL.Playlist(info, await ReadTableAsync(info.Name)));

        // The new collections invalidate the web and favourite lookups before the first bind.
        MarkCollectionLookupDirty();
        RefreshCollectionTabs();
        // The all-tracks collection opens first.
        SelectCollection(_allTracksCollection);
    }

    /// <summary>
    /// Completes on the first frame where `SQL.isBusy` is false.
    /// </summary>
    private static UniTask WaitForDatabase() => UniTask.WaitUntil(() => !SQL.isBusy);

    /// <summary>
    /// GetTracksAsync returns null only while the database is busy, so the read is repeated until it is done.
    /// </summary>
    private static async UniTask<List<(string name, string path, string created)>> ReadTableAsync(string tableName)
    {
        // Never gives up: a busy database means another wait and another read.
        while (true)
        {
            await WaitForDatabase();
            var tracks = await SQL.PlaylistStatic.GetTracksAsync(tableName);
            if (tracks != null) return tracks;
        }
    }

    /// <summary>
    /// Вкладки: все треки, избранное и каждая коллекция из PlaylistsInfo.
    /// </summary>
    public void RefreshCollectionTabs()
    {
        // Does nothing before the screen is built.
        if (_collectionTabs == null) return;
        _collectionTabs.Clear();
        // Fixed tabs first, then one tab per global collection, named after it.
        AddCollectionTab(_allTracksCollection, ApplicationData.ENGLISH ? "All tracks" : "Все треки");
        AddCollectionTab(_allTracksFavourite, ApplicationData.ENGLISH ? "Favourites" : "Избранное");
        foreach (var playlist in ApplicationData.globalKaraokeLists)
            AddCollectionTab(playlist, playlist.playlistInfo.Name);
    }

    /// <summary>
    /// Adds one tab for a collection; a null collection adds none, as before loading finishes.
    /// </summary>
    private void AddCollectionTab(SQL.Playlist playlist, string title)
    {
        if (playlist == null) return;
        var tab = new UnityEngine.UIElements.Button { name = "tab-" + playlist.playlistInfo.Name, text = title };
        tab.style.width = 160;
        // Each tab's closure captures its own collection.
        tab.clicked += () => SelectCollection(playlist);
        _collectionTabs.Add(tab);
    }

    /// <summary>
    /// Switching collection keeps the current search and sort, through
    /// `InitializeListViewCollection`.
    /// </summary>
    public void SelectCollection(SQL.Playlist playlist)
    {
        _currentCollection = playlist;
        InitializeListViewCollection();
    }

    /// <summary>
    /// Writes the English or Russian text to the shared status label if one exists.
    /// </summary>
    internal static void SetStatus(string english, string russian)
    {
        if (ApplicationData.StringInfo != null)
            ApplicationData.StringInfo.text = ApplicationData.ENGLISH ? english : russian;
    }

    /// <summary>
    /// Показывает текущую коллекцию через текущий поиск и сортировку.
    /// </summary>
    public void InitializeListViewCollection()
    {
        // Refreshing means running the current search again with a new version number.
        if (_listViewCollection == null) return;
        SearchTracksAsync(_collectionSearchText, ++_collectionSearchVersion).Forget();
    }

    /// <summary>
    /// Таблицы путей (web-коллекции, избранное) перестраиваются при следующем обращении.
    /// </summary>
    public void MarkCollectionLookupDirty()
    {
        // Both lookups are rebuilt by `EnsureCollectionLookups` on its next call.
        _onlineCollectionLookupDirty = true;
        _favouriteLookupDirty = true;
    }

    /// <summary>
    /// Rebuilds the dirty path lookups from the current lists. Only collections of type 1 are
    /// scanned for the online maps. Web paths map to the collection in
    /// `_onlineCollectionNameByPath`, and local paths to it in
    /// `_downloadedOnlineCollectionNameByPath`. When a path appears in several such collections,
    /// the last one scanned wins.
    /// </summary>
    private void EnsureCollectionLookups()
    {
        if (_onlineCollectionLookupDirty)
        {
            _onlineCollectionNameByPath.Clear();
            _downloadedOnlineCollectionNameByPath.Clear();
            foreach (var playlist in ApplicationData.globalKaraokeLists)
            {
                // Collections of another type, or with no loaded list, are skipped.
                if (playlist?.playlistInfo?.Type != 1 || playlist.list == null) continue;
                foreach (var track in playlist.list)
                {
                    // Empty paths are never used as keys.
                    if (string.IsNullOrEmpty(track.path)) continue;
                    // Ссылки — треки web-коллекции; локальные пути в ней — уже скачанные
                    if (IsWebPath(track.path))
                        _onlineCollectionNameByPath[track.path] = playlist.playlistInfo.Name;
                    else
                        _downloadedOnlineCollectionNameByPath[track.path] = playlist.playlistInfo.Name;
                }
            }
            // Cleared only after a full rebuild.
            _onlineCollectionLookupDirty = false;
        }

        if (_favouriteLookupDirty)
        {
            // The favourite set is refilled from the favourites list, skipping empty paths.
            _favouritePathSet.Clear();
            if (_allTracksFavourite?.list != null)
                foreach (var track in _allTracksFavourite.list)
                    if (!string.IsNullOrEmpty(track.path)) _favouritePathSet.Add(track.path);
            _favouriteLookupDirty = false;
        }
    }

    /// <summary>
    /// Makes one table row: six fixed-width labels that do not wrap and clip their overflow. The
    /// collection pointer handlers are registered on the row itself. Every row is kept in
    /// `_collectionRows`.
    /// </summary>
    private VisualElement MakeCollectionItem()
    {
        var row = new VisualElement { name = "collection-item" };
        row.style.flexDirection = FlexDirection.Row;
        var columns = new[] { ("name-label", _collectionNameColumnWidth), ("source-label", _collectionSourceColumnWidth), ("type-label", _collectionTypeColumnWidth), ("online-label", _collectionOnlineColumnWidth), ("content-label", _collectionContentColumnWidth), ("favourite-label", _collectionFavouriteColumnWidth) };
        foreach (var (labelName, width) in columns)
        {
            var label = new Label { name = labelName };
            label.style.width = width;
            label.style.whiteSpace = WhiteSpace.NoWrap;
            label.style.overflow = Overflow.Hidden;
            row.Add(label);
        }
        // These four callbacks implement clicks, drag, double click and the context menu.
        row.RegisterCallback<PointerDownEvent>(OnPointerDownEvent);
        row.RegisterCallback<PointerMoveEvent>(OnPointerMove);
        row.RegisterCallback<PointerUpEvent>(OnPointerUp);
        row.RegisterCallback<PointerLeaveEvent>(OnPointerLeave);
        // Recycled rows stay in this list; code that scans it checks `parent` to skip detached
        // ones.
        _collectionRows.Add(row);
        return row;
    }

    /// <summary>
    /// Binds one row. The source must be a list of (name, path, created) tuples and the index must
    /// be in range; otherwise the row keeps its old content.
    /// </summary>
    private void BindCollectionItem(VisualElement row, int index)
    {
        if (!(_listViewCollection.itemsSource is List<(string, string, string)> items) || index < 0 || index >= items.Count) return;
        var (name, path, created) = items[index];
        // `userData` puts the path first and adds the bound index. The pointer handlers and
        // `IsItemStillBoundToPath` rely on this order.
        row.userData = (path, name, index, created);
        // The lookups are rebuilt here only if something marked them dirty.
        EnsureCollectionLookups();

        row.Q<Label>("name-label").text = name;
        // Source is the open collection, unless that is all tracks or favourites, in which case it
        // is the first collection that holds the path.
        row.Q<Label>("source-label").text = GetTrackSourceName(path, _currentCollection?.playlistInfo?.Name, _currentCollection?.playlistInfo?.Type ?? 0, ApplicationData.globalKaraokeLists);
        row.Q<Label>("type-label").text = GetTrackType(path);
        // "LRC" marks an mp3 whose lyrics tag carries the recognised header; the answer comes from
        // the stamp-checked cache.
        row.Q<Label>("content-label").text = IsMp3WithVocalizeLyrics(path) ? "LRC" : "";
        // ★ for favourites, ☆ otherwise; a null path is checked as "".
        row.Q<Label>("favourite-label").text = _favouritePathSet.Contains(path ?? "") ? "★" : "☆";

        var onlineLabel = row.Q<Label>("online-label");
        // Writing the status also stops any spin left over from this label's previous binding.
        SetCollectionOnlineLabelStatus(onlineLabel, GetOnlineCollectionName(path ?? "", _downloadedOnlineCollectionNameByPath, _onlineCollectionNameByPath));
        // A path being copied or processed spins its online label again; the coroutine is stored
        // under the label so it can be stopped later.
        if (path != null && (_downloadProcessingPaths.Contains(path) || _neuroCreatorProcessingPaths.Contains(path)))
            _collectionBusyRotationsByLabel[onlineLabel] = StartCoroutine(SmoothRotate(onlineLabel));
    }

    /// <summary>
    /// Пишет состояние в столбец «онлайн» и останавливает вращение, если оно шло.
    /// </summary>
    private void SetCollectionOnlineLabelStatus(Label label, string status)
    {
        // Stops and forgets a running spin on this label before writing the new text.
        if (label == null) return;
        if (_collectionBusyRotationsByLabel.TryGetValue(label, out var rotation))
        {
            if (rotation != null) StopCoroutine(rotation);
            _collectionBusyRotationsByLabel.Remove(label);
            SmoothRotateStop(label);
        }
        label.text = status;
    }

    /// <summary>
    /// Web-коллекция, откуда трек скачан, иначе та, чьей ссылкой он является, иначе "".
    /// </summary>
    private static string GetOnlineCollectionName(string path, Dictionary<string, string> downloaded, Dictionary<string, string> web)
    {
        // Downloaded entries win. Example: a local path present in a type-1 collection named
        // "Live" returns "Live"; a path in neither map returns "".
        if (downloaded != null && downloaded.TryGetValue(path, out var name)) return name;
        return web != null && web.TryGetValue(path, out name) ? name : "";
    }

    /// <summary>
    /// Caches the uppercase extension per path. Example: "D:\music\song.kfn" gives "KFN", a name
    /// without an extension gives "", and an empty path gives "".
    /// </summary>
    private string GetTrackType(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        if (!_trackTypeCacheByPath.TryGetValue(path, out var type))
        {
            type = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
            _trackTypeCacheByPath[path] = type;
        }
        return type;
    }

    /// <summary>
    /// Источник трека: открытая коллекция, если это не «все треки», иначе первая коллекция, где он есть.
    /// </summary>
    private static string GetTrackSourceName(string path, string currentName, int currentType, List<SQL.Playlist> collections)
    {
        // Example: with collection "Party" open, every row shows "Party". With all tracks open, a
        // row shows the first collection whose list holds the path (ignoring case), or "All
        // tracks".
        if (!string.IsNullOrEmpty(currentName) && currentName != AllTracksTableName && currentName != FavouritesTableName)
            return currentName;
        if (collections != null)
            foreach (var playlist in collections)
                if (playlist?.list != null && playlist.list.Any(t => string.Equals(t.path, path, StringComparison.OrdinalIgnoreCase)))
                    return playlist.playlistInfo.Name;
        return ApplicationData.ENGLISH ? "All tracks" : "Все треки";
    }

    /// <summary>
    /// The last write time in UTC ticks, as text, serves as the cache stamp; any failure yields "".
    /// </summary>
    private static string FileStamp(string path)
    {
        try { return System.IO.File.GetLastWriteTimeUtc(path).Ticks.ToString(); }
        catch { return ""; }
    }

    /// <summary>
    /// Есть ли в mp3 текст с нашим заголовком; ответ кэшируется по пути и времени записи файла.
    /// </summary>
    private bool IsMp3WithVocalizeLyrics(string path)
    {
        // Non-mp3 names and missing files are false without a read.
        if (string.IsNullOrEmpty(path) || !path.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || !System.IO.File.Exists(path))
            return false;
        // A cached flag is returned only if its stored stamp matches the file's current stamp.
        // Rewriting the tag changes the write time, so the next bind reads it again.
        string stamp = FileStamp(path);
        if (_mp3VocalizeLyricsCacheByPath.TryGetValue(path, out bool cached) &&
            _mp3VocalizeLyricsCacheStampByPath.TryGetValue(path, out string cachedStamp) && cachedStamp == stamp)
            return cached;
        bool has = ReadMp3LyricsHeader(path);
        SetMp3VocalizeLyricsCache(path, has);
        return has;
    }

    /// <summary>
    /// Reads the tag with TagLib and tests its lyrics for the header. Any exception is logged and
    /// treated as no lyrics.
    /// </summary>
    private static bool ReadMp3LyricsHeader(string path)
    {
        if (!path.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || !System.IO.File.Exists(path)) return false;
        try
        {
            var file = TagLib.File.Create(path);
            return file.Tag != null && LrcLyrics.HasHeader(file.Tag.Lyrics);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"Failed to read MP3 lyrics state from {path}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Thin wrapper so the menu and the binders share one header test.
    /// </summary>
    private bool HasVocalizeLyricsHeader(string lyrics) => LrcLyrics.HasHeader(lyrics);

    /// <summary>
    /// Stores the flag together with the file's current stamp, which `IsMp3WithVocalizeLyrics`
    /// compares on later reads.
    /// </summary>
    private void SetMp3VocalizeLyricsCache(string path, bool hasLyrics)
    {
        _mp3VocalizeLyricsCacheByPath[path] = hasLyrics;
        _mp3VocalizeLyricsCacheStampByPath[path] = FileStamp(path);
    }

    /// <summary>
    /// Drops both entries, so the next check reads the file again.
    /// </summary>
    private void InvalidateMp3VocalizeLyricsCache(string path)
    {
        _mp3VocalizeLyricsCacheByPath.Remove(path);
        _mp3VocalizeLyricsCacheStampByPath.Remove(path);
    }

    /// <summary>
    /// Перечитывает тег вне главного потока после записи и сообщает, есть ли в нём наш текст.
    /// </summary>
    private async UniTask<bool> RefreshMp3VocalizeLyricsStateAfterWrite(string path)
    {
        // The tag is read on the thread pool; after the await the cache is updated and the flag
        // returned.
        bool has = await UniTask.RunOnThreadPool(() => ReadMp3LyricsHeader(path));
        SetMp3VocalizeLyricsCache(path, has);
        return has;
    }

    /// <summary>
    /// Rebinds every attached row whose bound path matches (ignoring case), so busy spins and
    /// labels reflect a change without rebuilding the table.
    /// </summary>
    private void RefreshVisibleCollectionItemsForPath(string path)
    {
        foreach (var row in _collectionRows)
            if (row.parent != null && IsItemStillBoundToPath(row, path))
                BindCollectionItem(row, ((ValueTuple<string, string, int, string>)row.userData).Item3);
    }

    /// <summary>
    /// Compares the tuple's first item, the path, ignoring case; a null item or a row without the
    /// tuple gives false.
    /// </summary>
    private static bool IsItemStillBoundToPath(VisualElement item, string path) =>
        item?.userData is ValueTuple<string, string, int, string> data &&
        string.Equals(data.Item1, path, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rewrites the header titles and puts ▲ or ▼ on the sorted column. Example: sorting by Type
    /// descending in English shows "Type ▼".
    /// </summary>
    private void UpdateCollectionHeaderTitles()
    {
        string[] titles = ApplicationData.ENGLISH
            ? new[] { "Name", "Source", "Type", "Online", "Content", "★" }
            : new[] { "Название", "Источник", "Тип", "Онлайн", "Содержимое", "★" };
        for (int i = 0; i < _collectionHeaderLabels.Count; i++)
        {
            // The sort enum is assumed to list Name through Favourite after `None`, so header
            // index 0 maps to value 1.
            var column = (CollectionSortColumn)(i + 1);
            string arrow = column == _collectionSortColumn ? (_collectionSortAscending ? " ▲" : " ▼") : "";
            _collectionHeaderLabels[i].text = titles[i] + arrow;
        }
    }

    /// <summary>
    /// Copies everything the sort needs into plain collections, so the sort itself never reads this
    /// component's fields. The dictionaries are copied with case-insensitive keys.
    /// </summary>
    private CollectionSortContext CaptureCollectionSortContext(CollectionSortColumn column)
    {
        EnsureCollectionLookups();
        return new CollectionSortContext
        {
            CurrentCollectionName = _currentCollection?.playlistInfo?.Name,
            CurrentCollectionType = _currentCollection?.playlistInfo?.Type ?? 0,
            GlobalCollections = new List<SQL.Playlist>(ApplicationData.globalKaraokeLists),
            FavouriteTracks = _allTracksFavourite?.list?.Select(t => (t.name, t.path, "")).ToList() ?? new List<(string Name, string Path, string Source)>(),
            TrackTypeCacheSnapshot = new Dictionary<string, string>(_trackTypeCacheByPath, StringComparer.OrdinalIgnoreCase),
            Mp3VocalizeLyricsCacheSnapshot = new Dictionary<string, bool>(_mp3VocalizeLyricsCacheByPath, StringComparer.OrdinalIgnoreCase),
            DownloadedOnlineCollectionNameSnapshot = new Dictionary<string, string>(_downloadedOnlineCollectionNameByPath, StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Сортирует по выбранному столбцу (None сохраняет порядок, равные — по названию). Работает в пуле
    /// потоков, поэтому берёт всё из снимка и не трогает объекты Unity.
    /// </summary>
    private static void SortCollectionListInPlace(List<(string, string, string)> list, CollectionSortColumn column, bool ascending, CollectionSortContext context)
    {
        // `None`, or fewer than two tracks, leaves the list as it is.
        if (column == CollectionSortColumn.None || list.Count < 2) return;
        // Favourite paths become a case-insensitive set.
        var favourites = new HashSet<string>(context.FavouriteTracks?.Select(t => t.Path) ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // The web-path map is built here from the snapshot's type-1 collections, using
        // `IsExportWebPath`.
        var webNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var playlist in context.GlobalCollections ?? new List<SQL.Playlist>())
            if (playlist?.playlistInfo?.Type == 1 && playlist.list != null)
                foreach (var track in playlist.list.Where(t => IsExportWebPath(t.path)))
                    webNames[track.path] = playlist.playlistInfo.Name;

        // Sort key per track: the same text its column would show, except that Favourite sorts "★"
        // against "" and Name uses the track name.
        string Key((string, string, string) track)
        {
            string path = track.Item2 ?? "";
            switch (column)
            {
                case CollectionSortColumn.Source:
                    return GetTrackSourceName(path, context.CurrentCollectionName, context.CurrentCollectionType, context.GlobalCollections);
                case CollectionSortColumn.Type:
                    return context.TrackTypeCacheSnapshot != null && context.TrackTypeCacheSnapshot.TryGetValue(path, out var type)
                        ? type : Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
                case CollectionSortColumn.Online:
                    return GetOnlineCollectionName(path, context.DownloadedOnlineCollectionNameSnapshot, webNames);
                case CollectionSortColumn.Content:
                    // Треки, которых ещё не было на экране, читаются из тега здесь же
                    if (context.Mp3VocalizeLyricsCacheSnapshot == null || !context.Mp3VocalizeLyricsCacheSnapshot.TryGetValue(path, out var lrc))
                        lrc = ReadMp3LyricsHeader(path);
                    return lrc ? "LRC" : "";
                case CollectionSortColumn.Favourite:
                    return favourites.Contains(path) ? "★" : "";
                default:
                    return track.Item1 ?? "";
            }
        }

        // Keys are computed once per track before sorting.
        var keyed = list.Select(t => (key: Key(t), name: t.Item1 ?? "", track: t)).ToList();
        // Keys compare with current-culture, case-insensitive rules. Ties fall back to the name in
        // ascending order, whatever the key direction.
        var sorted = ascending
            ? keyed.OrderBy(k => k.key, StringComparer.CurrentCultureIgnoreCase)
            : keyed.OrderByDescending(k => k.key, StringComparer.CurrentCultureIgnoreCase);
        var result = sorted.ThenBy(k => k.name, StringComparer.CurrentCultureIgnoreCase).Select(k => k.track).ToList();
        // The result goes back into the same list object, so anything holding that list sees the
        // new order.
        list.Clear();
        list.AddRange(result);
    }

    /// <summary>
    /// Starts a filter operation: bumps the version, shows the status and the wait cursor, and
    /// returns a token with the version for the completion call.
    /// </summary>
    private (int version, string english, string russian) BeginCollectionFilterOperation(string english, string russian)
    {
        int version = ++_collectionFilterOperationVersion;
        _isCollectionFilterOperationRunning = true;
        SetStatus(english, russian);
        Cursor.SetCursor(collectionWaitCursor, collectionWaitCursorHotspot, CursorMode.Auto);
        return (version, english, russian);
    }

    /// <summary>
    /// Завершает только последнюю начатую операцию: устаревшая не трогает строку состояния и курсор.
    /// </summary>
    private void CompleteCollectionFilterOperation((int version, string english, string russian) operation, string english, string russian)
    {
        // Example: operation 3 finishes after operation 4 has begun; the version check fails, and
        // the status and cursor stay as operation 4 set them.
        if (operation.version != _collectionFilterOperationVersion) return;
        _isCollectionFilterOperationRunning = false;
        SetStatus(english, russian);
        // A null texture restores the system cursor.
        Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
    }

    /* ОЧЕРЕДЬ И ЗАКАЗЫ */

    public void ShowPlaylist()
    {
        // Switches the side list back to the queue and rebuilds it.
        _isListViewOrderInitialized = false;
        _listViewPlaylist.itemsSource = _allTracksPlaylist;
        _listViewPlaylist.Rebuild();
    }

    public void InitializeListViewOrder(bool scrollToLast)
    {
        // Shows the order list and optionally scrolls to its last entry.
        _listViewPlaylist.itemsSource = _allTracksOrder;
        _listViewPlaylist.Rebuild();
        if (scrollToLast && _allTracksOrder.Count > 0)
            _listViewPlaylist.ScrollToItem(_allTracksOrder.Count - 1);
        _isListViewOrderInitialized = true;
        // The blink class on the order button is removed once the order list has been shown.
        InitUIToolkit.Instance.playlistOrderBtn.RemoveFromClassList("blink");
    }

    /// <summary>
    /// Queue and order rows hold one name label that fills the row width, plus the side-list
    /// pointer handlers.
    /// </summary>
    private VisualElement MakePlaylistItem()
    {
        var row = new VisualElement { name = "playlist-item" };
        row.style.flexDirection = FlexDirection.Row;
        var label = new Label { name = "name-label" };
        label.style.flexGrow = 1;
        row.Add(label);
        row.RegisterCallback<PointerDownEvent>(OnPlaylistItemPointerDown);
        row.RegisterCallback<PointerMoveEvent>(OnPlaylistItemPointerMove);
        row.RegisterCallback<PointerUpEvent>(OnPlaylistItemPointerUp);
        return row;
    }

    /// <summary>
    /// Binds a side-list row; the source must be a list of (name, path, created, teamName) tuples.
    /// </summary>
    private void BindPlaylistItem(VisualElement row, int index)
    {
        if (!(_listViewPlaylist.itemsSource is List<(string name, string path, string created, string teamName)> items) || index < 0 || index >= items.Count) return;
        var item = items[index];
        // Same `userData` tuple order as collection rows, so the shared drop and bound-path
        // helpers work on both.
        row.userData = (item.path, item.name, index, item.created);
        // Example: index 2, "Song" from "Rock" gives "3. Song — Rock"; with no collection name
        // only "3. Song".
        row.Q<Label>("name-label").text = $"{index + 1}. {item.name}" + (string.IsNullOrEmpty(item.teamName) ? "" : $" — {item.teamName}");
    }

    /// <summary>
    /// A right press opens the queue or order menu depending on the list's source. A left press
    /// prepares a reorder, and only when the queue is shown.
    /// </summary>
    private void OnPlaylistItemPointerDown(PointerDownEvent evt)
    {
        if (!(evt.currentTarget is VisualElement itemRoot) || !(itemRoot.userData is ValueTuple<string, string, int, string> itemData)) return;
        var (path, name, index, created) = itemData;
        // The source reference tells the queue view from the order view.
        bool isQueue = _listViewPlaylist.itemsSource == _allTracksPlaylist;
        _listViewPlaylist.selectedIndex = index;

        // The order menu receives the collection name stored with that order entry.
        if (evt.button == 1)
        {
            var screenPosition = PanelToScreenWithoutInverse(evt.position);
            if (isQueue)
                ShowContextMenuPlaylistItem(screenPosition, name, path, index, itemRoot);
            else
                ShowContextMenuOrderItem(screenPosition, name, path, index, _allTracksOrder[index].teamName);
            evt.StopPropagation();
            return;
        }

        // Перетаскивание меняет порядок только в очереди
        if (evt.button == 0 && isQueue)
        {
            // The start index, position and row are recorded and the mouse captured; the drag
            // itself begins only after 10 units of movement.
            _playlistDragFromIndex = index;
            _playlistDragStartPos = evt.position;
            _playlistDraggedItem = itemRoot;
            itemRoot.CaptureMouse();
            evt.StopPropagation();
        }
    }

    private void OnPlaylistItemPointerMove(PointerMoveEvent evt)
    {
        // Moves without a pending press are ignored.
        if (_playlistDraggedItem == null) return;
        // Same 10-unit threshold as collection drags.
        if (!_isPlaylistReorderDragging && Vector2.Distance(_playlistDragStartPos, evt.position) > 10f)
            StartPlaylistReorderDrag(_playlistDraggedItem);
        if (_isPlaylistReorderDragging)
            UpdateDragGhostPosition(evt.position);
    }

    private void OnPlaylistItemPointerUp(PointerUpEvent evt)
    {
        if (_playlistDraggedItem == null) return;
        // Only a real drag moves anything; a plain click just resets.
        if (_isPlaylistReorderDragging)
            CompletePlaylistReorderDrag(evt);
        // Reset runs after completion so capture and highlight are always cleared on release.
        ResetPlaylistReorderDrag();
        evt.StopPropagation();
    }

    /* ДЕЙСТВИЯ С ТРЕКАМИ */

    private bool IsWebPath(string path) => IsExportWebPath(path);

    /// <summary>
    /// Имя коллекции из globalKaraokeLists, в которой есть этот путь, иначе "".
    /// </summary>
    private string TeamName(string path)
    {
        // Returns the first global collection that holds the path, ignoring case, or "".
        foreach (var playlist in ApplicationData.globalKaraokeLists)
            if (playlist?.list != null && playlist.list.Any(t => string.Equals(t.path, path, StringComparison.OrdinalIgnoreCase)))
                return playlist.playlistInfo.Name;
        return "";
    }

    /// <summary>
    /// Instantiates the dialog prefab under the dialog transform, sets title and message, and
    /// records it as the current dialog.
    /// </summary>
    public Dialog InitDialog(string kind, string title, string message)
    {
        var dialogObject = Instantiate(dialogPrefab, dialogTransform);
        var dialog = dialogObject.GetComponent<Dialog>();
        dialog.Setup(title, message);
        ApplicationData.currentDialog = dialogObject;
        return dialog;
    }

    /// <summary>
    /// Добавляет трек в избранное или убирает его оттуда: таблица, список, звёздочка строки.
    /// </summary>
    private async void AddTrackToFavourite(string name, string path, VisualElement item)
    {
        // Toggles the favourite by path, ignoring case. An existing path is removed, including
        // duplicates; a new one is added with a null creation value.
        bool remove = _allTracksFavourite.list.Any(t => string.Equals(t.path, path, StringComparison.OrdinalIgnoreCase));
        if (remove)
            _allTracksFavourite.list.RemoveAll(t => string.Equals(t.path, path, StringComparison.OrdinalIgnoreCase));
        else
            _allTracksFavourite.list.Add((name, path, null));
        // The favourite set is rebuilt at the next bind.
        _favouriteLookupDirty = true;

        // The star is repainted only if the row still shows this path, since rows are recycled
        // while scrolling.
        if (IsItemStillBoundToPath(item, path))
        {
            var star = item.Q<Label>("favourite-label");
            if (star != null) star.text = remove ? "☆" : "★";
        }

        // The table is updated after the list, once the database is free.
        await WaitForDatabase();
        if (remove)
            await SQL.PlaylistStatic.DeleteTrack(FavouritesTableName, path);
        else
            await SQL.PlaylistStatic.AddTracks(FavouritesTableName, name, path);

        // When favourites are open, the table is refreshed so the toggled track appears or
        // disappears.
        if (_currentCollection == _allTracksFavourite)
            InitializeListViewCollection();
    }

    private void ShowInFolder(string path)
    {
        OpenFolderAndSelectFile(path);
    }

    /// <summary>
    /// Заказ трека из контекстного меню: путь ищется по названию в текущей коллекции.
    /// </summary>
    private void SendTeamTrackToStudio(string name)
    {
        // `FirstOrDefault` on a list of tuples returns a default tuple when no name matches; its
        // null path ends the call.
        var track = _currentCollection.list.FirstOrDefault(t => t.name == name);
        if (track.path == null) return;
        AddToOrder(name, track.path, TeamName(track.path));
    }

    /// <summary>
    /// Удаляет трек из таблицы текущей коллекции и из списка.
    /// </summary>
    private async void DeleteTrack(string name, string path)
    {
        // The table name is read before removal, so the delete targets the collection that was
        // open at that moment.
        string tableName = _currentCollection.playlistInfo.Name;
        RemoveTrack(name, path);
        MarkCollectionLookupDirty();
        await WaitForDatabase();
        await SQL.PlaylistStatic.DeleteTrack(tableName, path);
    }

    /// <summary>
    /// Обложка трека: картинка из тега, иначе изображение с тем же именем рядом с файлом.
    /// </summary>
    private UniTask<(byte[] data, string extension)> TrackCoverAsync(string path)
    {
        // Runs on the thread pool. It tries the first embedded picture; if there is none, it looks
        // for a .jpg, .jpeg or .png file with the same base name next to the track. It returns
        // nulls when nothing is found.
        return UniTask.RunOnThreadPool(() =>
        {
            try
            {
                var picture = TagLib.File.Create(path).Tag.Pictures.FirstOrDefault();
                // PNG pictures keep ".png"; every other MIME type is saved as ".jpg".
                if (picture != null)
                    return (picture.Data.Data, picture.MimeType == "image/png" ? ".png" : ".jpg");
            }
            catch (Exception)
            {
                // Не медиафайл или файл без тега — ищем картинку рядом
            }
            foreach (var extension in new[] { ".jpg", ".jpeg", ".png" })
            {
                string image = Path.ChangeExtension(path, extension);
                if (System.IO.File.Exists(image)) return (System.IO.File.ReadAllBytes(image), extension);
            }
            // Both nulls tell `DownloadTrack` to skip writing a cover.
            return ((byte[])null, (string)null);
        });
    }

    /// <summary>
    /// Копирует трек с обложкой в выбранную папку; строка показывает вращение, пока идёт работа.
    /// </summary>
    private async void DownloadTrack(string path, UniTask<(byte[] data, string extension)> coverTask)
    {
        // Marking the path busy before the folder dialog makes its online label spin.
        _downloadProcessingPaths.Add(path);
        RefreshVisibleCollectionItemsForPath(path);
        try
        {
            // The folder picker is awaited, then execution returns to the main thread before any
            // status change.
            string folder = await FilePickerQuAn.OpenFolderDialogAsync();
            await UniTask.SwitchToMainThread();
            // A blank or cancelled choice ends the copy; `finally` still clears the busy mark.
            if (string.IsNullOrWhiteSpace(folder))
            {
                SetStatus("Copy canceled", "Копирование отменено");
                return;
            }

            // The cover task started with the menu is awaited only now.
            var cover = await coverTask;
            // Copying and writing run on the thread pool; an existing file of the same name is
            // overwritten.
            await UniTask.SwitchToThreadPool();
            System.IO.File.Copy(path, Path.Combine(folder, Path.GetFileName(path)), true);
            if (cover.data != null)
                System.IO.File.WriteAllBytes(Path.Combine(folder, Path.GetFileNameWithoutExtension(path) + cover.extension), cover.data);
            // Status text is set only after returning to the main thread.
            await UniTask.SwitchToMainThread();
            SetStatus("Track copied to " + folder, "Трек скопирован в " + folder);
        }
        catch (Exception ex)
        {
            await UniTask.SwitchToMainThread();
            SetStatus("Copy failed: " + ex.Message, "Ошибка копирования: " + ex.Message);
        }
        finally
        {
            // Runs on success, cancel and failure, so the spin always stops and the row is
            // rebound.
            _downloadProcessingPaths.Remove(path);
            RefreshVisibleCollectionItemsForPath(path);
        }
    }

    /// <summary>
    /// Скачивает файл в папку загрузок (или folder) через _activeRequest; уже скачанный файл берётся как есть,
    /// если не overwrite. Итог — downloadedFilePath ("" при ошибке) или errorMessage.
    /// </summary>
    private async UniTask DownloadFileAsync(string url, string folder = null, bool overwrite = false, Action<float> progress = null)
    {
        // Both results are cleared first; on return exactly one describes the outcome, or neither
        // when the file already exists.
        downloadedFilePath = "";
        errorMessage = "";
        try
        {
            folder ??= Path.Combine(Application.persistentDataPath, "Downloads");
            // The file name comes from the URL path with escapes decoded; for example, a path
            // ending in "My%20Song.kfn" gives "My Song.kfn".
            string filePath = Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(new Uri(url).AbsolutePath)));
            // An existing file is reused without a request unless `overwrite` is set.
            if (!overwrite && System.IO.File.Exists(filePath))
            {
                downloadedFilePath = filePath;
                return;
            }

            _activeRequest = UnityEngine.Networking.UnityWebRequest.Get(url);
            var operation = _activeRequest.SendWebRequest();
            // Progress is reported once per frame until the request finishes.
            while (!operation.isDone)
            {
                progress?.Invoke(_activeRequest.downloadProgress);
                await UniTask.Yield();
            }

            if (_activeRequest.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                // The target folder is created only after a successful download.
                Directory.CreateDirectory(folder);
                System.IO.File.WriteAllBytes(filePath, _activeRequest.downloadHandler.data);
                downloadedFilePath = filePath;
                progress?.Invoke(1f);
            }
            else
            {
                // Сервер сообщает причину в {"error": "..."}; без неё остаётся ошибка запроса
                errorMessage = _activeRequest.error;
                try
                {
                    // A body that is not valid JSON throws `ArgumentException`, which keeps the
                    // request's own error.
                    var response = JsonUtility.FromJson<ErrorResponse>(_activeRequest.downloadHandler.text);
                    if (!string.IsNullOrEmpty(response?.error)) errorMessage = response.error;
                }
                catch (ArgumentException) { }
            }
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
        }
        finally
        {
            // The request is disposed and cleared on every path.
            _activeRequest?.Dispose();
            _activeRequest = null;
        }
    }

    /// <summary>
    /// Файлы и папки, брошенные на окно (точка от DragDropReceiver, начало сверху слева): над очередью
    /// поддерживаемые треки идут в очередь, иначе — в текущую коллекцию и её таблицу.
    /// </summary>
    public async void OnDragDrop(List<string> files, Vector3 screenPosition)
    {
        // Folders expand through `FindAllKfnFiles`. Files need a supported extension and must not
        // start with "._"; they are stored as full paths.
        var paths = new List<string>();
        foreach (var file in files)
        {
            if (Directory.Exists(file))
                paths.AddRange(FindAllKfnFiles(file));
            else if (System.IO.File.Exists(file) && SupportedTrackExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()) && !Path.GetFileName(file).StartsWith("._"))
                paths.Add(Path.GetFullPath(file));
        }
        // A drop with no usable files does nothing.
        if (paths.Count == 0) return;

        // The drop point is converted to panel space and tested against the side list; a hit adds
        // every file to the queue, named by its file name.
        if (_listViewPlaylist.worldBound.Contains(ScreenToPanel(screenPosition)))
        {
            foreach (var path in paths)
                AddToPlaylist(Path.GetFileNameWithoutExtension(path), path, null);
            return;
        }

        // The collection is captured so a tab switch during the awaits still updates the
        // collection that received the drop.
        var collection = _currentCollection;
        string tableName = collection.playlistInfo.Name;
        // The in-memory list is updated before the table, so the tracks appear without waiting for
        // the database.
        collection.AddTracks(paths);
        await WaitForDatabase();
        await SQL.PlaylistStatic.AddTracks(tableName, paths);
        // For the all-tracks table, duplicates are removed in the database and the list is
        // reloaded from the table, replacing the in-memory additions.
        if (tableName == AllTracksTableName)
        {
            await RemoveDuplicatePathsAsync(tableName);
            var stored = await ReadTableAsync(tableName);
            collection.list.Clear();
            collection.list.AddRange(stored);
        }
        // New paths can affect the web and favourite lookups.
        MarkCollectionLookupDirty();
        // The table is refreshed only if the receiving collection is still the open one.
        if (_currentCollection == collection)
            InitializeListViewCollection();
    }
}
