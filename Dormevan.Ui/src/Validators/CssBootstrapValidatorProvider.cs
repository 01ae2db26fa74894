/*
 * Maps a form field's validation state to Bootstrap CSS classes: modified fields get "is-valid" or
 * "is-invalid", and untouched fields are marked only when they already have messages.
 */
using System.Linq;
using Microsoft.AspNetCore.Components.Forms;

namespace Dormevan.Ui.Validators;

public class CssBootstrapValidatorProvider : FieldCssClassProvider
{
    public override string GetFieldCssClass(EditContext editContext, in FieldIdentifier fieldIdentifier)
    {
        var isValid = editContext.GetValidationMessages(fieldIdentifier).Any() is false;

        if (editContext.IsModified(fieldIdentifier))
        {
            if (!isValid)
            {
                return "is-invalid";
            }
            return "is-valid";
        }

        // Unmodified fields stay unstyled unless validation messages already exist for them.
        return !isValid ? "is-invalid" : "";
    }
}
