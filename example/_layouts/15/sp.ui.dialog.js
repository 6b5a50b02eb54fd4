// Stand-in for the parts of SharePoint's page scripts that the web part calls: SP.SOD.executeFunc
// and SP.UI.ModalDialog, which shows a dialog's html or url over the page.
var SP = window.SP || {};
SP.SOD = { executeFunc: function (file, name, fn) { if (fn) fn(); } };
SP.UI = {
 $create_DialogOptions: function () { return {}; },
 ModalDialog: {
  showModalDialog: function (options) {
   var dialog = document.createElement('div');
   dialog.className = 'ms-dlgContent';
   dialog.style.cssText = 'position:fixed;top:10%;left:10%;width:80%;height:80%;overflow:auto;background:white;border:1px solid gray;z-index:100';
   var bar = document.createElement('div');
   bar.innerHTML = '<b></b> <a href="#" style="float:right">Close</a>';
   bar.firstChild.textContent = options.title || '';
   bar.lastChild.onclick = function () { document.body.removeChild(dialog); return false; };
   dialog.appendChild(bar);
   if (options.html) dialog.appendChild(options.html);
   else {
    var frame = document.createElement('iframe');
    frame.src = options.url;
    frame.style.cssText = 'width:100%;height:90%;border:0';
    dialog.appendChild(frame);
   }
   document.body.appendChild(dialog);
  },
  RefreshPage: function (result) { if (result == 1) location.reload(); }
 }
};
