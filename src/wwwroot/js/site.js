// Lists that load their partial ([data-list]), the dialog for partial forms ([data-modal]),
// buttons that post or get and show the answer ([data-post], [data-get]), and the SignalR
// messages of ChatHub.
const modal = document.getElementById('modal');

function toast(text) {
    if (!text) return;
    const item = document.createElement('p');
    item.className = 'toast';
    item.innerHTML = text;
    document.getElementById('toasts').append(item);
    setTimeout(() => item.remove(), 6000);
}

async function loadList(list, query) {
    if (query !== undefined) list.dataset.query = query;
    const response = await fetch(list.dataset.list + '?' + (list.dataset.query || ''));
    list.innerHTML = await response.text();
}

function reloadLists(selector) {
    document.querySelectorAll(selector || '[data-list]').forEach(list => loadList(list));
}

function showModal(html) {
    modal.innerHTML = '<form method="dialog"><button>Close</button></form>' + html;
    if (!modal.open) modal.showModal();
}

function antiforgery() {
    return new FormData(document.getElementById('antiforgery'));
}

// A JsonModel: its toast, its html in the dialog, and on isValid the dialog closes and the lists
// reload, or take the html when the form names its list in data-target.
async function handleAnswer(response, form) {
    const text = await response.text();
    let answer;
    try { answer = JSON.parse(text); } catch { answer = null; }
    if (answer === null || typeof answer !== 'object') {
        toast(text);
        reloadLists();
        return;
    }
    toast(answer.toast);
    if (answer.isValid) {
        modal.close();
        if (answer.html && form && form.dataset.target) document.getElementById(form.dataset.target).innerHTML = answer.html;
        else reloadLists();
    } else if (answer.html) {
        showModal(answer.html);
    }
}

document.addEventListener('click', async event => {
    const target = event.target.closest('[data-modal], [data-post], [data-get], [data-page]');
    if (!target) return;
    event.preventDefault();
    if (target.dataset.modal) {
        const response = await fetch(target.dataset.modal);
        showModal(await response.text());
    } else if (target.dataset.get) {
        await handleAnswer(await fetch(target.dataset.get));
    } else if (target.dataset.post) {
        await handleAnswer(await fetch(target.dataset.post, { method: 'POST', body: antiforgery() }));
    } else {
        const list = target.closest('[data-list]');
        const query = new URLSearchParams(list.dataset.query || '');
        query.set('page', target.dataset.page);
        loadList(list, query.toString());
    }
});

document.addEventListener('submit', async event => {
    const form = event.target;
    if (form.dataset.search) {
        event.preventDefault();
        loadList(document.getElementById(form.dataset.search), new URLSearchParams(new FormData(form)).toString());
    } else if (form.method === 'post' && (modal.contains(form) || form.dataset.ajax !== undefined)) {
        event.preventDefault();
        await handleAnswer(await fetch(form.action, { method: 'POST', body: new FormData(form) }), form);
        if (form.dataset.ajax !== undefined) form.reset();
    }
});

reloadLists();

if (window.signalR) {
    const connection = new signalR.HubConnectionBuilder().withUrl('/chatHub').withAutomaticReconnect().build();
    connection.on('refreshUsersList', () => reloadLists('[data-hub~="refreshUsersList"]'));
    connection.on('refreshAssessmentList', text => {
        toast(text);
        reloadLists('[data-hub~="refreshAssessmentList"]');
    });
    connection.on('notifMobile', toast);
    connection.on('loginMobile', toast);
    connection.start();
}
