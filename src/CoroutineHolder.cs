/*
 * Empty MonoBehaviour that ApiCaller adds to a new GameObject to run its coroutines.
 */
using UnityEngine;

public class CoroutineHolder : MonoBehaviour { }
