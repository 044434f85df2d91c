namespace Elrinex.Desktop.Common.Models.UI;

/// <summary>
/// A voice gender as offered in the voice picker.
/// </summary>
public class AgentGenderDisplayItem
{
    public AgentGenderDisplayItem(AgentGender gender)
    {
        Gender = gender;
    }

    public AgentGender Gender { get; }

    /// <summary>
    /// Numeric value of the gender, as stored in the agent's voice preference.
    /// </summary>
    public int Id => (int)Gender;

    /// <summary>
    /// Shows the enum member name, so renaming a member changes the text shown in the picker.
    /// </summary>
    public string DisplayName => Gender.ToString();
}
