// The client functions that the App_Code layer's registered scripts call.
function getParameter(name) {
    var m = new RegExp('[?&]' + name + '=([^&#]*)').exec(window.location.search);
    return m ? decodeURIComponent(m[1].replace(/\+/g, ' ')) : '';
}

function isDialogOpen() {
    return document.getElementById('divDialog') !== null;
}

function closeDialog() {
    var d = document.getElementById('divDialog');
    if (d) d.parentNode.removeChild(d);
}

function newAlert(msg) {
    closeDialog();
    var d = document.createElement('div');
    d.id = 'divDialog';
    d.setAttribute('role', 'alertdialog');
    d.style.cssText = 'position:fixed;top:30%;left:50%;transform:translateX(-50%);background:#fff;border:1px solid #888;padding:16px;z-index:1000';
    d.innerHTML = '<div>' + msg + '</div><button type="button" onclick="closeDialog()">確定</button>';
    document.body.appendChild(d);
}

// An announcement that closes by itself after the given minutes.
function newCommercial(msg, minutes) {
    newAlert(msg);
    setTimeout(closeDialog, minutes * 60 * 1000);
}

function showBlockUI() {
    if (document.getElementById('divBlockUI')) return;
    var d = document.createElement('div');
    d.id = 'divBlockUI';
    d.style.cssText = 'position:fixed;top:0;left:0;right:0;bottom:0;background:rgba(0,0,0,.3);z-index:999';
    document.body.appendChild(d);
}

function closeBlockUI() {
    var d = document.getElementById('divBlockUI');
    if (d) d.parentNode.removeChild(d);
}

// The site's root, from where this script was loaded.
var appRoot = (document.currentScript ? document.currentScript.src : '').replace(/Scripts\/[^\/]*$/, '');

// Sends the page to sign-out with timeout=auto when the session's time is up.
function setDefaultTimeOut(ms) {
    clearTimeout(window.sessionTimer);
    window.sessionTimer = setTimeout(function () {
        window.location.href = appRoot + 'Modules/Main/LogOut.aspx?timeout=auto';
    }, ms);
}
