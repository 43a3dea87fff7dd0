// Base of every page: texts and errors from the server's seed, API calls and the footer's update status.
(() => {
    const V = window.__VALVAFEN;
    V.t = (key, ...args) => (V.texts[key] ?? key).replace(/\{(\d+)\}/g, (_, i) => args[i] ?? '');
    V.erro = code => V.errors[code] ?? V.errors.INTERNAL_ERROR;
    V.api = async (url, options = {}) => {
        const headers = { ...options.headers };
        if (url.startsWith('/app/')) headers['X-VALVAFEN-Front'] = '1';
        let resposta;
        try {
            resposta = await fetch(url, { ...options, headers });
        } catch {
            throw new Error(V.erro('NETWORK'));
        }
        const corpo = resposta.status === 204 ? null : await resposta.json().catch(() => null);
        if (!resposta.ok) throw new Error(V.erro(corpo?.error?.code));
        return corpo;
    };

    const status = document.getElementById('update-status');
    const aplicar = document.getElementById('update-apply');
    const mostrar = u => {
        status.textContent = u.message
            || (u.state === 'not_supported' ? V.t('Atualizacao_Indisponivel') : u.state === 'up_to_date' ? V.t('Atualizacao_EmDia') : '');
        aplicar.hidden = u.state !== 'ready_to_apply';
        aplicar.disabled = u.busy;
    };
    const ler = () => V.api('/app/update').then(mostrar).catch(() => {});
    const pedir = url => V.api(url, { method: 'POST' }).then(mostrar).catch(e => { status.textContent = e.message; });
    document.getElementById('update-check').addEventListener('click', () => pedir('/app/update/check').then(() => setTimeout(ler, 2000)));
    aplicar.addEventListener('click', () => pedir('/app/update/apply'));
    ler();
})();
