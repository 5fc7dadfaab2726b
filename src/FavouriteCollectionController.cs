/*
 * A MonoBehaviour whose Start and Update have empty bodies, so attaching it to an object adds no
 * behaviour.
 */
using Cysharp.Threading.Tasks;
using Google.Protobuf.WellKnownTypes;
using PdfSharp;
using System;
using System.Timers;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;
using Image = UnityEngine.UI.Image;
using Random = UnityEngine.Random;
using SFB;
using B83.Win32;
using Button = UnityEngine.UI.Button;
using UnityEngine.Events;


public class FavouriteCollectionController : MonoBehaviour
{

    void Start()
    {
    }

    void Update()
    {

    }


}
