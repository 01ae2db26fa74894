// Stand-in for the vNext.BlazorComponents.FluentValidation package (not served): its FluentValidationValidator
// component, written over the served FluentValidation. Put inside an EditForm, it validates the form's model
// with the IValidator<T> registered in DI and shows the messages
// on the fields they name, nested paths such as "DeviceAddressModel.PhoneNumber" included.
using System;
using System.Collections;
using System.Linq;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace vNext.BlazorComponents.FluentValidation
{
	public class FluentValidationValidator : ComponentBase, IDisposable
	{
		[CascadingParameter] private EditContext EditContext { get; set; }

		[Inject] private IServiceProvider ServiceProvider { get; set; }

		private EditContext _attached;
		private ValidationMessageStore _messages;

		protected override void OnParametersSet()
		{
			if (EditContext == null)
				throw new InvalidOperationException($"{nameof(FluentValidationValidator)} must be placed inside an EditForm.");
			if (ReferenceEquals(EditContext, _attached))
				return;
			Detach();
			_attached = EditContext;
			_messages = new ValidationMessageStore(EditContext);
			EditContext.OnValidationRequested += OnValidationRequested;
			EditContext.OnFieldChanged += OnFieldChanged;
		}

		private void OnValidationRequested(object sender, ValidationRequestedEventArgs e)
		{
			_messages.Clear();
			foreach (var (field, message) in Validate())
				_messages.Add(field, message);
			_attached.NotifyValidationStateChanged();
		}

		private void OnFieldChanged(object sender, FieldChangedEventArgs e)
		{
			_messages.Clear(e.FieldIdentifier);
			foreach (var (field, message) in Validate().Where(m => m.Field.Equals(e.FieldIdentifier)))
				_messages.Add(field, message);
			_attached.NotifyValidationStateChanged();
		}

		private (FieldIdentifier Field, string Message)[] Validate()
		{
			var model = _attached.Model;
			var validator = ServiceProvider.GetService(typeof(IValidator<>).MakeGenericType(model.GetType())) as IValidator;
			if (validator == null)
				return Array.Empty<(FieldIdentifier, string)>();
			ValidationResult result = validator.Validate(new ValidationContext<object>(model));
			return result.Errors.Select(err => (ToField(model, err.PropertyName), err.ErrorMessage)).ToArray();
		}

		/// <summary>
		/// "A.B[2].C" on the model becomes the field C of the object at A.B[2]; a path that cannot be
		/// followed stays a field of the model under its full name.
		/// </summary>
		private static FieldIdentifier ToField(object model, string path)
		{
			var owner = model;
			var parts = (path ?? string.Empty).Split('.');
			for (var i = 0; i < parts.Length - 1 && owner != null; i++)
				owner = Step(owner, parts[i]);
			return owner == null ? new FieldIdentifier(model, path ?? string.Empty) : new FieldIdentifier(owner, parts[^1].Split('[')[0]);
		}

		private static object Step(object owner, string part)
		{
			var bracket = part.IndexOf('[');
			var name = bracket < 0 ? part : part.Substring(0, bracket);
			var value = owner.GetType().GetProperty(name)?.GetValue(owner);
			if (bracket >= 0 && value is IList list && int.TryParse(part.Substring(bracket + 1).TrimEnd(']'), out var index))
				return index < list.Count ? list[index] : null;
			return value;
		}

		private void Detach()
		{
			if (_attached == null)
				return;
			_attached.OnValidationRequested -= OnValidationRequested;
			_attached.OnFieldChanged -= OnFieldChanged;
			_messages.Clear();
			_attached = null;
		}

		public void Dispose() => Detach();
	}
}
