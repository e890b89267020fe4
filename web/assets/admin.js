// The admin page's own client functions, in their plainest working form.
function ShowHelp(key) { $('.helpItem').hide(); $('#help_' + key).show(); }
function HideHelp(key) { $('#help_' + key).hide(); }
function ShowModal() { $('#jqmSaving').jqm({ modal: true }).jqmShow(); }
function setReadOnly(selectors, readOnly) {
  $.each(selectors, function (i, s) { $(s).prop('readonly', readOnly).toggleClass('readOnly', readOnly); });
}
function SMTPAuthenticate_OnChange(list, user, lblUser, password, lblPassword) {
  setReadOnly([user, lblUser, password, lblPassword], list.value == 'cdoAnonymous');
}
function LogLevel_OnChange(list, path, lblPath, offValue) {
  setReadOnly([path, lblPath], list.value == String(offValue));
}
function EmailBehavior_OnChange(list, offset, lblOffset, lblOffset2) {
  setReadOnly([offset, lblOffset, lblOffset2], ['2', '3', '4'].indexOf(list.value) < 0);
}
function SetFromFieldWithEmail_OnClick(box) {
  var fields = Array.prototype.slice.call(arguments, 1);
  $.each(fields, function (i, s) { $(s).prop('disabled', !box.checked).toggleClass('readOnly', !box.checked); });
}
// The page reads Page_IsValid after Page_ClientValidate() with no group, as on .NET, where that call checks
// every group; Mono's validation script checks only the given group and sets no Page_IsValid.
$(function () {
  $('#jqmAlert').jqm();
  var validate = window.Page_ClientValidate;
  if (!validate) return;
  window.Page_ClientValidate = function (group) {
    if (group !== undefined) return window.Page_IsValid = validate(group);
    var groups = {}, valid = true;
    $.each(window.Page_Validators || [], function (i, v) { groups[v.validationGroup || ''] = true; });
    $.each(groups, function (g) { valid = validate(g) && valid; });
    return window.Page_IsValid = valid;
  };
});
