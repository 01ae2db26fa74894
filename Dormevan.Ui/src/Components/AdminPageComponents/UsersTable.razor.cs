/*
 * Shows an admin table of user accounts and lets the admin add, edit and delete them through
 * IUserDataManagerService. On initialization the component loads the role list and subscribes to
 * StateUsersService's change event, then loads the users. BuildRenderTree builds a header with
 * four columns and hands the body to BuildUsersRows. That method draws an input row for a new user
 * when StateUsersService.IsAddedNewUser is set, then one row per user, either read-only or
 * editable depending on that user's IsEdited flag. Button handlers change the view models or call
 * the service, and each successful create or delete reloads the list.
 */
using Blazored.Toast.Services;
using Microsoft.AspNetCore.Components; 
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Dormevan.Ui.Services;
using Dormevan.Ui.StateServices;
using Dormevan.Ui.ViewModels.UsersPageViewModels;
using Dormevan.Ui.Data.Exceptions; 
using Microsoft.JSInterop;
using Dormevan.Ui.Extensions.MapExtensions;
using Dormevan.Ui.Shared.TableComponents;
using Dormevan.Ui.Shared.TableComponents.TableHeaderComponents;
using Dormevan.Ui.Shared.TabControl;

namespace Dormevan.Ui.Components.AdminPageComponents
{
    public class UsersTable : ComponentBase, IDisposable
    {
        /// <summary>
        /// Starts empty because Blazor renders once while OnInitializedAsync is still awaiting, so
        /// the first render shows only the header instead of failing on null.
        /// </summary>
        private List<UserViewModel> _users  = new();
        /// <summary>
        /// Fills each role dropdown. It is loaded once in OnInitialized and never reloaded.
        /// </summary>
        private IEnumerable<string> _roles  = Array.Empty<string>();

        [Inject]
        private IJSRuntime JsRuntime { get; set; }

        [Inject]
        private StateUsersService StateUsersService { get; set; }

        [Inject]
        private IToastService ToastService{ get; set; }

        [Inject]
        private IUserDataManagerService UsersDataManagerService{ get; set; }

        /// <summary>
        /// Holds the values bound to the new-user row. It is replaced with a fresh instance only
        /// after a successful create, which is what clears the inputs.
        /// </summary>
        private UserViewModel AddedUser{ get; set; } = new();

        /// <summary>
        /// The sequence numbers are fixed for each position in the code, so the renderer's diff can
        /// match frames between renders. Loop iterations reuse the same numbers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<style>\r\n    input::placeholder {\r\n        font-size: 0.85rem;\r\n    }\r\n</style>\r\n\r\n");
            builder.OpenComponent<TableContainer>(1);
            builder.AddAttribute(2, "Css", "table table-sm table-striped table-borderles mt-3 table-hover caption-top");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(tableBuilder =>
            {
                tableBuilder.AddMarkupContent(4, "<caption>Список пользователей</caption>\r\n    ");
                tableBuilder.OpenComponent<TableHeaderContainer>(5);
                tableBuilder.AddAttribute(6, "Css", "text-start align-middle");
                tableBuilder.AddAttribute(7, "ChildContent", (RenderFragment)(headerBuilder =>
                {
                    headerBuilder.OpenComponent<UsersTableHeader>(8);
                    headerBuilder.AddAttribute(9, "ColumnName", "Имя пользователя");
                    headerBuilder.CloseComponent();
                    headerBuilder.OpenComponent<UsersTableHeader>(10);
                    headerBuilder.AddAttribute(11, "ColumnName", "Пароль");
                    headerBuilder.CloseComponent();
                    headerBuilder.OpenComponent<UsersTableHeader>(12);
                    headerBuilder.AddAttribute(13, "ColumnName", "Роль в системе");
                    headerBuilder.CloseComponent();
                    headerBuilder.OpenComponent<UsersTableHeader>(14);
                    headerBuilder.AddAttribute(15, "ColumnName", "Редактировать");
                    headerBuilder.CloseComponent();
                }));
                tableBuilder.CloseComponent();
                tableBuilder.OpenComponent<TableBodyContainer>(16);
                // The method group is turned into a RenderFragment, so the body rows are rebuilt
                // whenever the table body renders.
                tableBuilder.AddAttribute(17, "ChildContent", (RenderFragment)BuildUsersRows);
                tableBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Rows appear in a fixed order: the optional new-user row and its error row first, then
        /// each loaded user, each followed by its own error row when needed.
        /// </summary>
        private void BuildUsersRows(RenderTreeBuilder builder)
        {
            // The flag lives in the shared StateUsersService. Other code can open this row, and it
            // re-renders the table through the subscribed event.
            if (StateUsersService.IsAddedNewUser)
            {
                builder.OpenElement(0, "tr");
                builder.AddAttribute(1, "class", "disable-user-select");

                builder.OpenElement(2, "td");
                builder.OpenElement(3, "input");
                builder.AddAttribute(4, "class", "form-control");
                builder.AddAttribute(5, "type", "text");
                // FormatValue, CreateBinder and SetUpdatesAttributeName together form a two-way
                // bind on the change event, writing the typed text back into AddedUser.
                builder.AddAttribute(6, "value", BindConverter.FormatValue(AddedUser.Name));
                builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, value => AddedUser.Name = value, AddedUser.Name));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(8, "td");
                builder.OpenElement(9, "input");
                builder.AddAttribute(10, "class", "form-control");
                builder.AddAttribute(11, "type", "text");
                builder.AddAttribute(12, "placeholder", "password");
                builder.AddAttribute(13, "value", BindConverter.FormatValue(AddedUser.Password));
                builder.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder(this, value => AddedUser.Password = value, AddedUser.Password));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(15, "td");
                builder.OpenElement(16, "select");
                builder.AddAttribute(17, "class", "form-select");
                builder.AddAttribute(18, "value", BindConverter.FormatValue(AddedUser.Role));
                builder.AddAttribute(19, "onchange", EventCallback.Factory.CreateBinder(this, value => AddedUser.Role = value, AddedUser.Role));
                builder.SetUpdatesAttributeName("value");
                // Every role becomes an option whose value and label are the same string. The
                // select shows AddedUser.Role when it matches one of them.
                foreach (var role in _roles)
                {
                    builder.OpenElement(20, "option");
                    builder.AddAttribute(21, "value", role);
                    builder.AddContent(22, role);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(23, "td");
                builder.AddAttribute(24, "class", "d-flex flex-row justify-content-center p-3");
                builder.OpenElement(25, "button");
                builder.AddAttribute(26, "type", "button");
                builder.AddAttribute(27, "class", "btn btn-success me-2");
                // The lambda reads the AddedUser property at click time, so it always acts on the
                // current instance. Because the receiver is this, the component re-renders when
                // the task completes.
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CreateNewUser(AddedUser)));
                builder.AddMarkupContent(29, "<i class=\"bi bi-save\"></i> Сохранить\r\n                    ");
                builder.CloseElement();
                builder.OpenElement(30, "button");
                builder.AddAttribute(31, "type", "button");
                builder.AddAttribute(32, "class", "btn btn-danger");
                // Cancel reloads from the service. SetUsers also clears IsAddedNewUser, which
                // hides this row.
                builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetUsers));
                builder.AddMarkupContent(34, "<i class=\"bi bi-x-circle\"></i> Отменить\r\n                    ");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();

                // IsCreateInvalid is set by CreateNewUser when the role, name or password is
                // empty.
                if (AddedUser.IsCreateInvalid)
                {
                    builder.AddMarkupContent(35, "<tr><td colspan=\"4\"><p class=\"text-danger\">Неправильно введены данные пользователя</p></td></tr>");
                }
            }

            // C# gives each foreach iteration its own user variable, so every row's lambdas and
            // binders act on that row's view model.
            foreach (var user in _users)
            {
                builder.OpenElement(36, "tr");
                builder.AddAttribute(37, "class", "disable-user-select");

                // Edit mode binds name, password and role directly to the view model. Changes
                // therefore stay only in memory until ChangeUserData sends them.
                if (user.IsEdited)
                {
                    builder.OpenElement(38, "td");
                    builder.OpenElement(39, "input");
                    builder.AddAttribute(40, "class", "form-control");
                    builder.AddAttribute(41, "type", "text");
                    builder.AddAttribute(42, "value", BindConverter.FormatValue(user.Name));
                    builder.AddAttribute(43, "onchange", EventCallback.Factory.CreateBinder(this, value => user.Name = value, user.Name));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(44, "td");
                    builder.OpenElement(45, "input");
                    builder.AddAttribute(46, "class", "form-control");
                    builder.AddAttribute(47, "type", "text");
                    // The password may stay empty here, because ChangeUserData checks only the
                    // role and the name.
                    builder.AddAttribute(48, "placeholder", "Оставить пустым, если не меняете пароль.");
                    builder.AddAttribute(49, "value", BindConverter.FormatValue(user.Password));
                    builder.AddAttribute(50, "onchange", EventCallback.Factory.CreateBinder(this, value => user.Password = value, user.Password));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(51, "td");
                    builder.OpenElement(52, "select");
                    builder.AddAttribute(53, "class", "form-select");
                    builder.AddAttribute(54, "value", BindConverter.FormatValue(user.Role));
                    builder.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder(this, value => user.Role = value, user.Role));
                    builder.SetUpdatesAttributeName("value");
                    foreach (var role in _roles)
                    {
                        builder.OpenElement(56, "option");
                        builder.AddAttribute(57, "value", role);
                        builder.AddContent(58, role);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(59, "td");
                    builder.AddAttribute(60, "class", "d-flex flex-row justify-content-center p-3");
                    builder.OpenElement(61, "button");
                    builder.AddAttribute(62, "type", "button");
                    builder.AddAttribute(63, "class", "btn btn-success me-2");
                    // A successful save clears IsEdited, which switches this row back to read-only
                    // on the re-render.
                    builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeUserData(user)));
                    builder.AddMarkupContent(65, "<i class=\"bi bi-save\"></i> Сохранить\r\n                        ");
                    builder.CloseElement();
                    builder.OpenElement(66, "button");
                    builder.AddAttribute(67, "type", "button");
                    builder.AddAttribute(68, "class", "btn btn-danger");
                    // Cancelling an edit reloads the whole list, which replaces every view model
                    // with what GetUsersAsync returns.
                    builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetUsers));
                    builder.AddMarkupContent(70, "<i class=\"bi bi-x-circle\"></i> Отменить\r\n                        ");
                    builder.CloseElement();
                    builder.CloseElement();

                }
                else
                {
                    // The read-only branch renders the name as a plain value instead of a bind,
                    // since the input is disabled.
                    builder.OpenElement(72, "td");
                    builder.OpenElement(73, "input");
                    builder.AddAttribute(74, "class", "form-control");
                    builder.AddAttribute(75, "disabled");
                    builder.AddAttribute(76, "type", "text");
                    builder.AddAttribute(77, "value", user.Name);
                    builder.CloseElement();
                    builder.CloseElement();

                    // Fixed asterisks are shown whatever the stored password is. Nothing from the
                    // view model's Password reaches this cell.
                    builder.AddMarkupContent(78, "<td><input class=\"form-control\" disabled type=\"password\" value=\"********\"></td>\r\n                    ");

                    builder.OpenElement(79, "td");
                    builder.OpenElement(80, "select");
                    builder.AddAttribute(81, "class", "form-select");
                    builder.AddAttribute(82, "disabled");
                    builder.AddAttribute(83, "value", BindConverter.FormatValue(user.Role));
                    builder.AddAttribute(84, "onchange", EventCallback.Factory.CreateBinder(this, value => user.Role = value, user.Role));
                    builder.SetUpdatesAttributeName("value");
                    foreach (var role in _roles)
                    {
                        builder.OpenElement(85, "option");
                        builder.AddAttribute(86, "value", role);
                        builder.AddContent(87, role);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(88, "td");
                    builder.AddAttribute(89, "class", "d-flex flex-row justify-content-center p-3");
                    builder.OpenElement(90, "button");
                    builder.AddAttribute(91, "type", "button");
                    builder.AddAttribute(92, "class", "btn btn-success me-2");
                    // The toggle only flips IsEdited. The re-render triggered by the event
                    // callback then switches the row into edit mode.
                    builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeUserEditState(user)));
                    builder.AddMarkupContent(94, "<i class=\"bi bi-pencil-square\"></i> Редактировать\r\n                        ");
                    builder.CloseElement();
                    builder.OpenElement(95, "button");
                    builder.AddAttribute(96, "type", "button");
                    builder.AddAttribute(97, "class", "btn btn-danger");
                    // DeleteUser asks for confirmation in the browser before calling the service.
                    builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteUser(user)));
                    builder.AddMarkupContent(99, "<i class=\"bi bi-x-circle\"></i> Удалить\r\n                        ");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();

                // The error is added as its own row after the user's row closes, so the table
                // structure stays valid.
                if (user.IsEdited && user.IsEditInvalid)
                {
                    // This row shows only while the user is still in edit mode, so it disappears
                    // once a save clears IsEdited.
                    builder.AddMarkupContent(100, "<tr><td colspan=\"4\"><p class=\"text-danger\">Не правильно введены данные пользователя</p></td></tr>");
                }
            }
        }

        /// <summary>
        /// Blazor calls this after OnInitialized, so the roles and the event subscription are ready
        /// before the users load.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await SetUsers();
        }

        protected override void OnInitialized()
        {
            SetRoles();
            // The same handler is removed in Dispose, so the shared service keeps no reference to
            // a disposed table.
            StateUsersService.OnAddedUserStateChange += StateHasChanged;
        }

        /// <summary>
        /// Closing the new-user row before reloading means every caller, including Cancel, ends
        /// with the plain list. Unsaved edits in the old view models are dropped when the list is
        /// replaced.
        /// </summary>
        private async Task SetUsers()
        {
            StateUsersService.IsAddedNewUser = false;
            _users = (await UsersDataManagerService.GetUsersAsync()).ToList();
        }

        private void SetRoles()
        {
            _roles = UsersDataManagerService.GetUsersRoles();
        }
         
        /// <summary>
        /// Calling this twice returns the row to read-only without saving. Bound edits stay in the
        /// view model until the list is reloaded.
        /// </summary>
        private void ChangeUserEditState(UserViewModel user)
        {
            user.IsEdited = !user.IsEdited; 
        }

        /// <summary>
        /// On invalid input the row stays in edit mode with IsEditInvalid set. On an
        /// InvalidOperationException the row also stays in edit mode and a toast is shown.
        /// Exceptions of other types propagate to the caller.
        /// </summary>
        private async Task ChangeUserData(UserViewModel user)
        {
            // For example, if the name is cleared to "", the method sets IsEditInvalid and
            // returns, and the error row appears under the still-editable row. The password is not
            // checked, so it can be left blank.
            if (string.IsNullOrEmpty(user.Role) || string.IsNullOrEmpty(user.Name))
            {
                user.IsEditInvalid = true;
                return;
            }

            try
            {
                // IsEdited is cleared only after the call completes, so a thrown exception leaves
                // the row editable with the user's input intact.
                await UsersDataManagerService.ChangeUserData(user.MapUserViewModelToUserDto()); 
                user.IsEdited = false;
            }
            catch (InvalidOperationException )
            {
                ToastService.ShowError("Произошла ошибка при изменении данных пользователя");
            }
        }

        /// <summary>
        /// Unlike an edit, a create requires a password as well. The new-user row stays open with
        /// its input after any validation or service failure, because IsAddedNewUser is cleared
        /// only after CreateUser succeeds.
        /// </summary>
        private async Task CreateNewUser(UserViewModel user)
        {
            try
            {
                if (string.IsNullOrEmpty(user.Role) || string.IsNullOrEmpty(user.Name) || string.IsNullOrEmpty(user.Password))
                {
                    user.IsCreateInvalid = true;
                    return;
                }
        
                // The order after success matters: the flag and AddedUser are reset before the
                // reload, so the re-rendered table has no stale input row.
                await UsersDataManagerService.CreateUser(user.MapUserViewModelToUserDto()); 
                StateUsersService.IsAddedNewUser = false;
                AddedUser = new UserViewModel();
                await SetUsers();
            }
            catch (UserNameExistException )
            {
                // A duplicate name gets its own message. Other InvalidOperationExceptions get the
                // general one, and exceptions of any other type propagate.
                ToastService.ShowError("Пользователь с указанным именем существует");
            }
            catch (InvalidOperationException)
            {
                ToastService.ShowError("Произошла ошибка при создании пользователя");
            }
        }

        private async Task DeleteUser(UserViewModel user)
        {
            var additionalText = "";

            // The role check is an exact string comparison, so only that literal role name adds
            // the warning prefix.
            if (user.Role == "Администратор")
            {
                additionalText = "ВНИМАНИЕ! Этот пользователь имеет права администратора. ";
            }

            // This calls the browser's built-in confirm dialog. For an admin user the prompt
            // starts with the warning text, followed by the question that includes the user's
            // name.
            var confirmDelete = await JsRuntime.InvokeAsync<bool>("confirm", $"{additionalText}Вы хотите удалить пользователя {user.Name}?");

            if (confirmDelete)
            {
                try
                {
                    // The list is reloaded only after a successful delete. A failed delete shows a
                    // toast and leaves the table as it was.
                    await UsersDataManagerService.DeleteUser(user.MapUserViewModelToUserDto());
                    await SetUsers();
                }
                catch (InvalidOperationException)
                {
                    ToastService.ShowError("Произошла ошибка при удалении пользователя");
                }
            }
        }

        /// <summary>
        /// Does the same as the Cancel buttons: it reloads users and closes the new-user row
        /// through SetUsers.
        /// </summary>
        private async Task ReverseCreatingUser()
        {
            await SetUsers();
        }

        public void Dispose()
        {
            StateUsersService.OnAddedUserStateChange -= StateHasChanged;
        }
    }
}
