/*
 * Subscribes to UDragAndDrop after a 0.2 s delay and forwards dropped file paths, with the current
 * mouse position, to CollectionController.OnDragDrop. Errors are caught and logged. The handler is
 * unsubscribed on destroy.
 */
using NKStudio;
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UI;

public class DragDropReceiver : MonoBehaviour
{
    [SerializeField] private CollectionController collectionController;


    private IEnumerator Start()
    {
        yield return new WaitForSeconds(0.2f);
        UDragAndDrop.Initialize();
        UDragAndDrop.OnDragAndDropFilesPath += MacDragger;
    }



    private void MacDragger(List<string> paths)
    {
        // Unity measures mouse y from the bottom, so it is flipped to a top origin: with a screen
        // height of 1080, y 1000 becomes 80.
        B83.Win32.POINT point = new((int)Input.mousePosition.x, Screen.height - (int)Input.mousePosition.y);
        OnFiles(paths, point);
    }

    private void OnEnable()
    {
    }

    private void OnDisable()
    {
    }

    void OnFiles(List<string> aFiles, B83.Win32.POINT aPos)
    {
        try
        {
            collectionController.OnDragDrop(aFiles, new Vector3(aPos.x, aPos.y));
        }
        catch (Exception ex)
        {
            Debug.LogError($"Drag&Drop Error: {ex.Message}");
        }
    }


    private void OnDestroy()
    {
        UDragAndDrop.OnDragAndDropFilesPath -= MacDragger;
    }
}
