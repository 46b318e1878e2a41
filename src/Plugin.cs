using BepInEx;
using BepInEx.Configuration;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop;
