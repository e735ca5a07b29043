/*
 * Moves keyboard focus through an ordered list of TextMeshPro input fields on Tab, wrapping from
 * the last to the first. The first field is focused on start and on enable, and every field is
 * deactivated on disable.
 */
using TMPro;
using UnityEngine;

public class TabNavigationManager : MonoBehaviour
{

    public TMP_InputField[] inputFields;

    void Start()
    {
        // Needs at least one field in inputFields, or this index throws.
        inputFields[0].ActivateInputField();
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            for (int i = 0; i < inputFields.Length; i++)
            {
                // Only the first focused field is advanced; if none is focused, Tab does nothing.
                if (inputFields[i].isFocused)
                {
                    // With three fields, Tab on index 2 goes back to index 0.
                    if (i == inputFields.Length - 1)
                    {
                        inputFields[0].ActivateInputField();
                    }
                    else
                    {
                        inputFields[i + 1].ActivateInputField();
                    }
                    break;
                }
            }
        }
    }

    void OnEnable()
    {
        inputFields[0].ActivateInputField();
    }

    void OnDisable()
    {
        foreach (TMP_InputField inputField in inputFields)
        {
            inputField.DeactivateInputField();
        }
    }
}
