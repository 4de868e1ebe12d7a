// Page du lanceur, commune aux quatre thèmes : elle parle à Bridge par des messages JSON
// (window.chrome.webview) et ne fait aucun appel réseau.
(function () {
  'use strict';

  var TEXT = {
    en: {
      tab_play: 'Play', tab_account: 'Account', tab_settings: 'Settings',
      play: 'PLAY', play_guest: 'Play without an account', repair: 'Repair', replay: 'Replays', setup: 'Game setup', open_folder: 'Game folder',
      news: 'News', no_news: 'No news for now.', players: '{n} players', ping: 'Ping', server: 'Server',
      server_en_ligne: 'Online', server_maintenance: 'Maintenance', server_hors_ligne: 'Offline',
      login_title: 'Sign in', id: 'Account name', pw: 'Password', remember: 'Stay signed in', login_btn: 'Sign in',
      sso_steam: 'Sign in with Steam', sso_discord: 'Sign in with Discord', need_login: 'Sign in to play.',
      votes: 'Votes', steam: 'Steam', discord: 'Discord', link: 'Link', unlink: 'Unlink', none: 'not linked',
      ask_pw: 'Ask for the password at start', logout: 'Sign out', logout_all: 'Sign out everywhere', offline: 'offline',
      saved: 'Open with', add_account: '+ New account', switch: 'Use', forget: 'Forget',
      set_lang: 'Game language', set_theme: 'Look', set_after: 'Once the game starts', after_min: 'Minimise the launcher',
      after_close: 'Close the launcher', after_stay: 'Keep the launcher open', set_region: 'Region', region_auto: 'Automatic',
      set_kind: 'Client', kind_basique: 'Basic', kind_std: 'Standard', kind_hd: 'HD pack', set_sso: 'Allow Steam and Discord sign-in',
      game_settings: 'Game settings', 'ui.dialogue': 'Dialogue window', 'ui.chat': 'Chat window', 'ui.statut': 'Status window',
      'ui.pluie': 'Rain', 'dlg.police': 'Dialogue font', 'dlg.taille': 'Dialogue font size', quality: 'Display quality',
      q_auto: 'Automatic', q_haute: 'High', q_normale: 'Normal', q_compatible: 'Compatible', res: 'Resolution', screen: 'Screen',
      fullscreen: 'Full screen', pack: 'Visual pack', reshade: 'ReShade', aa: 'Antialiasing', aa_appdriven: 'Game default',
      ssaa: 'Supersampling', vsync: 'Vertical sync', client_dir: 'Client folder', version: 'Launcher',
      ok: 'OK', cancel: 'Cancel', send: 'Send', pw_title: 'Password for {name}',
      sso_wait: 'Finish signing in with {provider} in your browser.', sso_code: 'Type the code shown in your browser:',
      link_wait: 'Finish linking {provider} in your browser.', colon: ': ', lang_nofiles: 'files not installed',
      dll_date: 'Game DLL of {date}', l_failed: 'Sign-in failed.',
      code_format: 'The code has 6 letters or digits.', code_reseau: 'No answer from the server, try again.',
      code_wrong: 'Wrong code, {n} tries left.', first_title: 'Choose the game language',
      hd_title: 'Which client?', hd_text: 'Standard client: {client} GB. The HD pack adds {extra} GB.', hd_basic: 'The basic client saves {basic} GB.',
      old_title: 'Old client', old_text: 'The old client in {dir} ({size} GB) is no longer needed. Delete it?',
      old_delete: 'Delete', old_keep: 'Keep', old_done: 'The old client was deleted.', old_fail: 'The old client could not be deleted entirely.',
      old_refused: 'Nothing was deleted: this folder cannot be removed.',
      in_title: 'Install DORRIRA', in_dir: 'Folder', in_pick: 'Choose…', in_free: '{n} GB free on {drive}', in_need: 'Game: {n} GB',
      in_extra: 'HD pack: {n} GB more', in_basic: 'Basic client: {n} GB less', in_hd: 'HD pack', in_basique: 'Basic client',
      in_shortcut: 'Desktop shortcut', in_install: 'Install', in_retry: 'Retry', in_protected_warn: 'This folder is protected by Windows.',
      in_suggest: 'Recommended for your computer.', links: 'Links',
      theme_s: 'Classic', theme_a: 'Autumn', theme_g: 'Forest', theme_h: 'Night',
      link_discord: 'Discord', link_wiki: 'Guides', link_site: 'Website', link_vote: 'Vote', link_support: 'Support',
      link_shop: 'Donate', link_create: 'Create an account', link_forgot: 'Forgotten password', link_news: 'All news', link_webview2: 'WebView2',
      p_check: 'Checking files…', p_dl: 'Downloading…', p_apply: 'Installing files…', p_noengine: 'Ready',
      t_exe: 'Game not found: {text}', u_repaired: 'Files repaired', u_space_s: 'Not enough disk space',
      u_net: 'The update server cannot be reached.', u_sig: 'The update is not signed by DORRIRA: refused.',
      u_space: 'Not enough space: {need} GB needed, {free} GB free.', u_hash: 'A downloaded file is damaged, try again.',
      u_wait: 'Please wait for the update to finish.', u_incomplete: 'The last update did not finish: it resumes now.',
      u_restart: 'New launcher: restarting…', t_running: 'The game is running: close it first.',
      t_lang_files: 'This language\'s files are missing.', t_all_out: 'Signed out everywhere.', t_logged_out: 'Signed out.',
      t_unlinked: 'Unlinked.', t_linked: 'Linked.', t_uac: 'Start cancelled.', t_not_yet: 'Not available on this computer.',
      t_error: 'Error: {text}', t_launched: 'The game is starting…', t_repair: 'Nothing to repair without an update server.',
      inst_done: 'Installed, with a desktop shortcut.', inst_done_noshortcut: 'Installed.', hd_ready: 'HD pack ready.',
      hd_removed: 'HD pack removed.', hd_error: 'The HD pack could not be updated.',
      in_err_write: 'This folder cannot be written to.', in_protected: 'Choose a folder outside Windows and Program Files.',
      in_old_folder: 'Choose a folder outside the old client.', in_space_low: 'Not enough space on {drive} ({need} GB needed, {free} GB free).',
      in_err_net: 'The game size cannot be read: check your connection.',
      l_err: 'Sign-in failed ({text}).', l_err_session: 'Your session has ended: sign in again.', l_err_vide: 'Enter your account name and password.',
      l_err_identifiants: 'Wrong account name or password.', l_err_trop_essais: 'Too many tries: wait {s} s.',
      l_err_reseau: 'The server cannot be reached.', l_err_reponse: 'The server gave an unexpected answer.',
      l_err_annule: 'Sign-in cancelled.', l_err_code_trop: 'Too many wrong codes: start again.', l_err_nom: 'This account name cannot be used.',
      l_err_needPassword: 'Your password is needed.', l_err_fournisseur: 'Unknown provider.', l_err_compte_inconnu: 'No account is linked to it.',
      l_err_code: 'Wrong code.'
    },
    fr: {
      tab_play: 'Jouer', tab_account: 'Compte', tab_settings: 'Réglages',
      play: 'JOUER', play_guest: 'Jouer sans compte', repair: 'Réparer', replay: 'Replays', setup: 'Réglages du jeu', open_folder: 'Dossier du jeu',
      news: 'Actualités', no_news: 'Pas d\'actualité pour le moment.', players: '{n} joueurs', ping: 'Ping', server: 'Serveur',
      server_en_ligne: 'En ligne', server_maintenance: 'Maintenance', server_hors_ligne: 'Hors ligne',
      login_title: 'Connexion', id: 'Nom de compte', pw: 'Mot de passe', remember: 'Rester connecté', login_btn: 'Se connecter',
      sso_steam: 'Connexion avec Steam', sso_discord: 'Connexion avec Discord', need_login: 'Connectez-vous pour jouer.',
      votes: 'Votes', steam: 'Steam', discord: 'Discord', link: 'Lier', unlink: 'Délier', none: 'non lié',
      ask_pw: 'Demander le mot de passe au démarrage', logout: 'Se déconnecter', logout_all: 'Se déconnecter partout', offline: 'hors ligne',
      saved: 'Ouvrir avec', add_account: '+ Nouveau compte', switch: 'Utiliser', forget: 'Oublier',
      set_lang: 'Langue du jeu', set_theme: 'Apparence', set_after: 'Une fois le jeu lancé', after_min: 'Réduire le lanceur',
      after_close: 'Fermer le lanceur', after_stay: 'Garder le lanceur ouvert', set_region: 'Région', region_auto: 'Automatique',
      set_kind: 'Client', kind_basique: 'Basique', kind_std: 'Standard', kind_hd: 'Pack HD', set_sso: 'Autoriser la connexion Steam et Discord',
      game_settings: 'Réglages du jeu', 'ui.dialogue': 'Fenêtre de dialogue', 'ui.chat': 'Fenêtre de discussion', 'ui.statut': 'Fenêtre d\'état',
      'ui.pluie': 'Pluie', 'dlg.police': 'Police des dialogues', 'dlg.taille': 'Taille des dialogues', quality: 'Qualité d\'affichage',
      q_auto: 'Automatique', q_haute: 'Haute', q_normale: 'Normale', q_compatible: 'Compatible', res: 'Résolution', screen: 'Écran',
      fullscreen: 'Plein écran', pack: 'Pack visuel', reshade: 'ReShade', aa: 'Anticrénelage', aa_appdriven: 'Celui du jeu',
      ssaa: 'Suréchantillonnage', vsync: 'Synchronisation verticale', client_dir: 'Dossier du client', version: 'Lanceur',
      ok: 'OK', cancel: 'Annuler', send: 'Envoyer', pw_title: 'Mot de passe de {name}',
      sso_wait: 'Terminez la connexion {provider} dans votre navigateur.', sso_code: 'Saisissez le code affiché dans le navigateur :',
      link_wait: 'Terminez la liaison {provider} dans votre navigateur.', colon: ' : ', lang_nofiles: 'fichiers absents',
      dll_date: 'DLL du jeu du {date}', l_failed: 'Échec de la connexion.',
      code_format: 'Le code a 6 lettres ou chiffres.', code_reseau: 'Pas de réponse du serveur, réessayez.',
      code_wrong: 'Code faux, encore {n} essais.', first_title: 'Choisissez la langue du jeu',
      hd_title: 'Quel client ?', hd_text: 'Client standard : {client} Go. Le pack HD ajoute {extra} Go.', hd_basic: 'Le client basique économise {basic} Go.',
      old_title: 'Ancien client', old_text: 'L\'ancien client dans {dir} ({size} Go) ne sert plus. Le supprimer ?',
      old_delete: 'Supprimer', old_keep: 'Garder', old_done: 'L\'ancien client est supprimé.', old_fail: 'L\'ancien client n\'a pas pu être supprimé entièrement.',
      old_refused: 'Rien n\'a été supprimé : ce dossier ne peut pas être retiré.',
      in_title: 'Installer DORRIRA', in_dir: 'Dossier', in_pick: 'Choisir…', in_free: '{n} Go libres sur {drive}', in_need: 'Jeu : {n} Go',
      in_extra: 'Pack HD : {n} Go de plus', in_basic: 'Client basique : {n} Go de moins', in_hd: 'Pack HD', in_basique: 'Client basique',
      in_shortcut: 'Raccourci sur le bureau', in_install: 'Installer', in_retry: 'Réessayer', in_protected_warn: 'Ce dossier est protégé par Windows.',
      in_suggest: 'Conseillé pour votre ordinateur.', links: 'Liens',
      theme_s: 'Classique', theme_a: 'Automne', theme_g: 'Forêt', theme_h: 'Nuit',
      link_discord: 'Discord', link_wiki: 'Guides', link_site: 'Site', link_vote: 'Voter', link_support: 'Support',
      link_shop: 'Faire un don', link_create: 'Créer un compte', link_forgot: 'Mot de passe oublié', link_news: 'Toutes les actualités', link_webview2: 'WebView2',
      p_check: 'Vérification des fichiers…', p_dl: 'Téléchargement…', p_apply: 'Mise en place des fichiers…', p_noengine: 'Prêt',
      t_exe: 'Jeu introuvable : {text}', u_repaired: 'Fichiers réparés', u_space_s: 'Pas assez de place sur le disque',
      u_net: 'Le serveur de mise à jour est injoignable.', u_sig: 'La mise à jour n\'est pas signée par DORRIRA : refusée.',
      u_space: 'Pas assez de place : {need} Go nécessaires, {free} Go libres.', u_hash: 'Un fichier téléchargé est abîmé, réessayez.',
      u_wait: 'Attendez la fin de la mise à jour.', u_incomplete: 'La dernière mise à jour n\'est pas finie : elle reprend.',
      u_restart: 'Nouveau lanceur : redémarrage…', t_running: 'Le jeu est lancé : fermez-le d\'abord.',
      t_lang_files: 'Les fichiers de cette langue manquent.', t_all_out: 'Déconnecté partout.', t_logged_out: 'Déconnecté.',
      t_unlinked: 'Délié.', t_linked: 'Lié.', t_uac: 'Lancement annulé.', t_not_yet: 'Indisponible sur cet ordinateur.',
      t_error: 'Erreur : {text}', t_launched: 'Le jeu démarre…', t_repair: 'Rien à réparer sans serveur de mise à jour.',
      inst_done: 'Installé, avec un raccourci sur le bureau.', inst_done_noshortcut: 'Installé.', hd_ready: 'Pack HD prêt.',
      hd_removed: 'Pack HD retiré.', hd_error: 'Le pack HD n\'a pas pu être mis à jour.',
      in_err_write: 'Impossible d\'écrire dans ce dossier.', in_protected: 'Choisissez un dossier hors de Windows et de Program Files.',
      in_old_folder: 'Choisissez un dossier hors de l\'ancien client.', in_space_low: 'Pas assez de place sur {drive} ({need} Go nécessaires, {free} Go libres).',
      in_err_net: 'Impossible de lire la taille du jeu : vérifiez la connexion.',
      l_err: 'Échec de la connexion ({text}).', l_err_session: 'Votre session a pris fin : reconnectez-vous.', l_err_vide: 'Saisissez le nom de compte et le mot de passe.',
      l_err_identifiants: 'Nom de compte ou mot de passe incorrect.', l_err_trop_essais: 'Trop d\'essais : attendez {s} s.',
      l_err_reseau: 'Le serveur est injoignable.', l_err_reponse: 'Le serveur a donné une réponse inattendue.',
      l_err_annule: 'Connexion annulée.', l_err_code_trop: 'Trop de codes faux : recommencez.', l_err_nom: 'Ce nom de compte n\'est pas utilisable.',
      l_err_needPassword: 'Votre mot de passe est demandé.', l_err_fournisseur: 'Fournisseur inconnu.', l_err_compte_inconnu: 'Aucun compte n\'y est lié.',
      l_err_code: 'Code faux.'
    }
  };

  var S = null;            // dernier état reçu
  var lang = 'en';
  var toastTimer = null;
  var busy = false;        // une action de compte est en cours (busy on → off)
  var linking = null;      // fournisseur dont la liaison vient d'être demandée
  var shown = null;        // question (oldClient, hdAsk) affichée dans #dialog
  var waiting = [];        // questions qui attendent la fermeture du dialogue précédent
  var $ = function (sel) { return document.querySelector(sel); };
  var all = function (sel) { return Array.prototype.slice.call(document.querySelectorAll(sel)); };

  function post(m) { if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage(m); }

  function t(key, vars) {
    var s = (TEXT[lang] || TEXT.en)[key];
    if (s === undefined) s = TEXT.en[key];
    if (s === undefined) {
      if (key && key.indexOf('l_err_') === 0) return t('l_err', { text: key.substring(6) });
      return key || '';
    }
    return s.replace(/\{(\w+)\}/g, function (_, v) { return vars && vars[v] != null ? vars[v] : ''; });
  }

  function esc(s) {
    return String(s == null ? '' : s).replace(/[&<>"']/g, function (c) { return '&#' + c.charCodeAt(0) + ';'; });
  }

  // ------------------------------------------------------------------ page
  function check(key) { return '<label class="check"><input type="checkbox" data-set="' + key + '"> <span data-t="' + key + '"></span></label>'; }
  function choice(key, label, options) {
    return '<label class="field"><span data-t="' + label + '"></span><select data-set="' + key + '">'
      + options.map(function (o) { return '<option value="' + o[0] + '" data-t="' + o[1] + '"></option>'; }).join('') + '</select></label>';
  }

  document.querySelector('.launcher').innerHTML =
    '<header class="top" id="drag"><b class="logo">DORRIRA</b>'
    + '<span id="server"></span><span id="ping"></span>'
    + '<button class="win" data-cmd="min">–</button><button class="win" data-cmd="close">×</button></header>'
    + '<nav><button data-tab="home" class="on" data-t="tab_play"></button><button data-tab="account" data-t="tab_account"></button>'
    + '<button data-tab="settings" data-t="tab_settings"></button></nav>'
    + '<main>'
    + '<section id="home" class="tab on"><div id="newsbox"><h2 data-t="news"></h2><ul id="news"></ul></div>'
    + '<div id="hdprogress" hidden><div class="bar"><i></i></div><small></small></div>'
    + '<div id="progress"><div class="bar"><i></i></div><span id="plabel"></span> <small id="pdetail"></small></div>'
    + '<div class="actions"><button id="play" class="big" data-t="play" disabled></button>'
    + '<button data-cmd="playGuest" id="guest" data-t="play_guest"></button><button data-cmd="repair" data-t="repair"></button>'
    + '<button data-cmd="replay" data-t="replay"></button><button data-cmd="setup" data-t="setup"></button>'
    + '<button data-cmd="openFolder" data-t="open_folder"></button></div></section>'
    + '<section id="account" class="tab">'
    + '<form id="login"><h2 data-t="login_title"></h2><p id="loginmsg" class="msg"></p>'
    + '<label class="field"><span data-t="id"></span><input name="id" autocomplete="off"></label>'
    + '<label class="field"><span data-t="pw"></span><input name="pw" type="password"></label>'
    + '<label class="check"><input name="remember" type="checkbox" checked> <span data-t="remember"></span></label>'
    + '<button type="submit" data-t="login_btn"></button>'
    + '<div class="sso"><button type="button" data-sso="steam" data-t="sso_steam"></button><button type="button" data-sso="discord" data-t="sso_discord"></button></div>'
    + '<p><a href="#" data-open="create" data-t="link_create"></a> · <a href="#" data-open="forgot" data-t="link_forgot"></a></p></form>'
    + '<div id="me" hidden><h2 id="mename"></h2><p><span data-t="votes"></span><span data-t="colon"></span><b id="votes"></b></p>'
    + '<p class="provider" data-provider="steam"></p><p class="provider" data-provider="discord"></p>'
    + '<label class="check" id="askpwbox"><input type="checkbox" data-set="askPassword"> <span data-t="ask_pw"></span></label>'
    + '<button data-cmd="logout" data-t="logout"></button><button id="logoutall" data-t="logout_all"></button></div>'
    + '<div id="savedbox"><h3 data-t="saved"></h3><ul id="saved"></ul><button data-cmd="addAccount" data-t="add_account"></button></div>'
    + '</section>'
    + '<section id="settings" class="tab"><div class="cols"><div>'
    + '<label class="field"><span data-t="set_lang"></span><select id="lang"></select></label>'
    + choice('theme', 'set_theme', [['s', 'theme_s'], ['a', 'theme_a'], ['g', 'theme_g'], ['h', 'theme_h']])
    + choice('after', 'set_after', [['min', 'after_min'], ['close', 'after_close'], ['stay', 'after_stay']])
    + '<label class="field" id="regionbox"><span data-t="set_region"></span><select data-set="region"></select></label>'
    + '<div id="kindbox">' + choice('clientKind', 'set_kind', [['basique', 'kind_basique'], ['std', 'kind_std'], ['hd', 'kind_hd']])
    + check('packHd').replace('data-t="packHd"', 'data-t="kind_hd"') + '</div>'
    + check('ssoAllowed').replace('data-t="ssoAllowed"', 'data-t="set_sso"')
    + '<p><small><span data-t="client_dir"></span><span data-t="colon"></span><span id="clientdir"></span></small><br><small><span data-t="version"></span> <span id="version"></span></small>'
    + '<br><small id="dlldate"></small> <small id="webview"></small></p>'
    + '</div><div><h3 data-t="game_settings"></h3>'
    + check('ui.dialogue') + check('ui.chat') + check('ui.statut') + check('ui.pluie')
    + '<label class="field"><span data-t="dlg.police"></span><input data-set="dlg.police"></label>'
    + '<label class="field"><span data-t="dlg.taille"></span><input type="number" min="10" max="18" data-set="dlg.taille"></label>'
    + choice('quality', 'quality', [['auto', 'q_auto'], ['haute', 'q_haute'], ['normale', 'q_normale'], ['compatible', 'q_compatible']])
    + '<label class="field"><span data-t="res"></span><input data-set="res" placeholder="1280x720"></label>'
    + check('fullscreen') + check('pack') + check('reshade')
    + choice('aa', 'aa', [['appdriven', 'aa_appdriven'], ['2x', ''], ['4x', ''], ['8x', '']])
    + check('ssaa') + check('vsync')
    + '</div></div></section>'
    + '</main>'
    + '<footer id="links"></footer>'
    + '<div id="dialog" hidden><div class="box"></div></div>'
    + '<div class="toast"></div>';
  // L'écran d'installation suit la barre de la fenêtre (réduire, fermer, déplacer), qui reste visible.
  $('#drag').insertAdjacentHTML('afterend', '<div id="install"><h2 data-t="in_title"></h2>'
    + '<label class="field"><span data-t="set_lang"></span><select id="inlang"></select></label>'
    + '<label class="field"><span data-t="in_dir"></span><input id="indir"></label><button id="inpick" data-t="in_pick"></button>'
    + '<p id="ininfo"></p><p id="inwarn" class="msg"></p>'
    + '<label class="check"><input type="checkbox" id="inhd"> <span data-t="in_hd"></span></label>'
    + '<label class="check"><input type="checkbox" id="inbasique"> <span data-t="in_basique"></span></label>'
    + '<label class="check"><input type="checkbox" id="inshortcut" checked> <span data-t="in_shortcut"></span></label>'
    + '<button id="ingo" class="big" data-t="in_install"></button><button id="inretry" data-t="in_retry" hidden></button></div>');

  function translate() {
    document.documentElement.lang = lang;
    all('[data-t]').forEach(function (e) { if (e.getAttribute('data-t')) e.textContent = t(e.getAttribute('data-t')); else if (e.tagName === 'OPTION') e.textContent = e.value; });
  }

  // ------------------------------------------------------------ messages
  function toast(key, text, vars) {
    var el = $('.toast');
    var v = vars || {};
    if (text != null) v.text = text;
    el.textContent = t(key, v) + (text != null && t(key, v).indexOf(text) < 0 ? ' (' + text + ')' : '');
    el.classList.add('show');
    clearTimeout(toastTimer);
    toastTimer = setTimeout(function () { el.classList.remove('show'); }, 5000);
  }

  function dialog(html, onReady) {
    var d = $('#dialog');
    // Une question remplacée revient quand ce dialogue se ferme.
    if (shown) { waiting.unshift(shown); shown = null; }
    d.querySelector('.box').innerHTML = html;
    d.hidden = false;
    if (onReady) onReady(d.querySelector('.box'));
  }
  // Une question que Bridge ne pose qu'une fois : elle attend que le dialogue ouvert se ferme.
  function ask(html, onReady) {
    var q = { html: html, onReady: onReady };
    if (!$('#dialog').hidden) { waiting.push(q); return; }
    dialog(html, onReady);
    shown = q;
  }
  function closeDialog() {
    $('#dialog').hidden = true;
    shown = null;
    if (waiting.length) { var q = waiting.shift(); ask(q.html, q.onReady); }
  }

  // Les commandes de compte attendent la fin de l'action en cours.
  function accountControls() { all('#account button, #account input').forEach(function (b) { b.disabled = busy; }); }

  function tab(name) {
    all('[data-tab]').forEach(function (b) { b.classList.toggle('on', b.getAttribute('data-tab') === name); });
    all('.tab').forEach(function (s) { s.classList.toggle('on', s.id === name); });
  }

  function setValue(el, v) {
    if (el.type === 'checkbox') el.checked = !!v;
    else if (document.activeElement !== el) el.value = v == null ? '' : v;
  }

  function render(s) {
    S = s;
    lang = TEXT[s.lang] ? s.lang : 'en';
    translate();
    var l = $('.launcher');
    l.classList.add('is-ready');
    $('#version').textContent = s.version;
    $('#clientdir').textContent = s.clientDir;
    $('#dlldate').textContent = t('dll_date', { date: s.dllDate });
    $('#dlldate').hidden = !s.dllDate;
    $('#webview').textContent = 'WebView2 ' + s.webview;
    $('#webview').hidden = !s.webview;
    var langs = ['en', 'fr', 'es', 'pt'].map(function (c) {
      return '<option value="' + c + '"' + (c === s.lang ? ' selected' : '') + '>' + { en: 'English', fr: 'Français', es: 'Español', pt: 'Português' }[c]
        + (s.langFiles && s.langFiles[c] === false ? ' (' + esc(t('lang_nofiles')) + ')' : '') + '</option>';
    }).join('');
    $('#lang').innerHTML = langs;
    $('#inlang').innerHTML = langs;
    var settings = s.settings || {};
    var values = { theme: s.theme, askPassword: s.account && s.account.askPassword, ssoAllowed: s.ssoAllowed, region: s.region,
      clientKind: s.hd ? s.hd.kind : 'std', packHd: s.hd && s.hd.on };
    all('[data-set]').forEach(function (e) {
      var k = e.getAttribute('data-set');
      setValue(e, k in values ? values[k] : settings[k]);
    });
    $('[data-set="region"]').innerHTML = '<option value="auto">' + esc(t('region_auto')) + '</option>'
      + (s.regions || []).map(function (r) { return '<option' + (r === s.region ? ' selected' : '') + '>' + esc(r) + '</option>'; }).join('');
    $('#regionbox').hidden = !(s.regions && s.regions.length);
    $('#kindbox').hidden = !s.hd;
    $('[data-set="reshade"]').disabled = !settings.pack;
    $('[data-set="pack"]').disabled = !s.packAvailable;
    // Compte
    all('[data-tab="account"]').forEach(function (b) { b.hidden = !s.showAccountTab; });
    $('#guest').hidden = s.loginEnabled;
    var a = s.account;
    $('#login').hidden = !!a || !s.loginEnabled;
    $('#me').hidden = !a;
    all('[data-sso]').forEach(function (b) { b.hidden = !s.ssoAllowed; });
    if (a) {
      $('#mename').textContent = a.name + (a.offline ? ' (' + t('offline') + ')' : '');
      $('#votes').textContent = a.votes == null ? '—' : a.votes;
      all('.provider').forEach(function (p) {
        var name = p.getAttribute('data-provider');
        p.innerHTML = esc(t(name)) + esc(t('colon')) + esc(a[name] || t('none')) + ' <button data-' + (a[name] ? 'unlink' : 'link') + '="' + name + '">'
          + esc(t(a[name] ? 'unlink' : 'link')) + '</button>';
      });
      $('#askpwbox').hidden = !a.saved;
    } else if (s.rememberedId && !$('#login [name=id]').value) $('#login [name=id]').value = s.rememberedId;
    $('#saved').innerHTML = (s.accounts || []).map(function (x) {
      return '<li class="' + (x.current ? 'current' : '') + '">' + esc(x.name) + ' <button data-switch="' + esc(x.name) + '">' + esc(t('switch'))
        + '</button> <button data-forget="' + esc(x.name) + '">✕</button></li>';
    }).join('');
    $('#savedbox').hidden = !s.loginEnabled;
    busy = !!s.accountBusy;
    accountControls();
    $('#links').innerHTML = '<span data-t="links"></span> ' + (s.links || []).filter(function (k) { return k !== 'webview2'; }).map(function (k) {
      return '<a href="#" data-open="' + k + '">' + esc(t('link_' + k)) + '</a>';
    }).join(' · ');
    $('#links [data-t]').textContent = t('links');
    $('#install').classList.toggle('open', !!s.install);
    if (s.firstRun && !s.install && $('#dialog').hidden) firstRun(s.suggestedLang);
  }

  function firstRun(suggested) {
    dialog('<h2>' + esc(t('first_title')) + '</h2>' + $('#lang').outerHTML.replace('id="lang"', 'id="firstlang"')
      + '<button id="firstok">' + esc(t('ok')) + '</button>', function (box) {
      box.querySelector('#firstlang').value = suggested;
      box.querySelector('#firstok').onclick = function () {
        var code = box.querySelector('#firstlang').value;
        closeDialog();
        post({ cmd: 'firstRunDone' });
        post({ cmd: 'lang', code: code });
      };
    });
  }

  function progress(m) {
    var p = $('#progress');
    p.querySelector('i').style.width = Math.max(0, Math.min(100, m.p || 0)) + '%';
    $('#plabel').textContent = m.labelKey ? t(m.labelKey) : m.detailKey ? t(m.detailKey, { text: m.detail }) : '';
    $('#pdetail').textContent = m.labelKey || !m.detailKey || m.detailKey === 'p_noengine' || m.detailKey === 'u_repaired' ? (m.detail || '') : '';
    $('#play').disabled = !m.ready;
  }

  var handlers = {
    state: render,
    progress: progress,
    toast: function (m) { toast(m.key, m.text, m.vars); },
    ping: function (m) { $('#ping').textContent = t('ping') + ' ' + (m.ms == null ? '—' : m.ms + ' ms'); },
    feed: function (m) {
      $('#newsbox').hidden = m.news == null;
      $('#news').innerHTML = (m.news || []).map(function (n) {
        return '<li><a href="#" data-url="' + esc(n.url) + '">' + esc(n.title) + '</a> <small>' + esc(n.date) + '</small></li>';
      }).join('') || '<li>' + esc(t('no_news')) + '</li>';
      // Un état absent ou inconnu n'est pas montré.
      var srv = m.server || {}, parts = [];
      if (TEXT.en['server_' + srv.state]) parts.push(t('server_' + srv.state));
      if (srv.players != null) parts.push(t('players', { n: srv.players }));
      $('#server').textContent = parts.length ? t('server') + t('colon') + parts.join(' · ') : '';
    },
    login: function (m) {
      // Ferme l'attente de connexion ou la demande de mot de passe, pas une question.
      if (!shown) closeDialog();
      if (m.ok) { $('#loginmsg').textContent = ''; $('#login [name=pw]').value = ''; tab('home'); return; }
      $('#loginmsg').textContent = m.error ? t('l_err_' + m.error, { s: m.retryIn }) : t('l_failed');
      tab('account');
    },
    needLogin: function () { tab('account'); $('#loginmsg').textContent = t('need_login'); $('#login [name=id]').focus(); },
    needPassword: function (m) {
      dialog('<h2>' + esc(t('pw_title', { name: m.name })) + '</h2><input type="password" id="askpw"><button id="askok">' + esc(t('ok'))
        + '</button><button id="askno">' + esc(t('cancel')) + '</button>', function (box) {
        box.querySelector('#askpw').focus();
        box.querySelector('#askok').onclick = function () { var pw = box.querySelector('#askpw').value; closeDialog(); post({ cmd: 'play', pw: pw }); };
        box.querySelector('#askno').onclick = closeDialog;
      });
    },
    playError: function (m) { toast('l_err_' + m.error, null, { s: m.retryIn }); },
    busy: function (m) {
      busy = !!m.on;
      $('.launcher').classList.toggle('busy', busy);
      accountControls();
      // L'attente d'une liaison (Bridge.Link) dure tant que l'action de compte.
      if (busy && linking) {
        var provider = linking;
        dialog('<p>' + esc(t('link_wait', { provider: t(provider) })) + '</p><button id="linkcancel">' + esc(t('cancel')) + '</button>', function (box) {
          box.querySelector('#linkcancel').onclick = function () { post({ cmd: 'ssoCancel' }); closeDialog(); };
        });
      } else if (!busy && !$('#dialog').hidden && $('#linkcancel')) closeDialog();
      linking = null;
    },
    ssoWait: function (m) {
      dialog('<p>' + esc(t('sso_wait', { provider: t(m.provider) })) + '</p><div id="codebox" hidden><p>' + esc(t('sso_code'))
        + '</p><input id="code" maxlength="9"><button id="codego">' + esc(t('send')) + '</button></div><p id="codemsg" class="msg"></p>'
        + '<button id="ssocancel">' + esc(t('cancel')) + '</button>', function (box) {
        box.querySelector('#ssocancel').onclick = function () { post({ cmd: 'ssoCancel' }); closeDialog(); };
        box.querySelector('#codego').onclick = function () { post({ cmd: 'ssoCode', code: box.querySelector('#code').value }); };
      });
    },
    ssoCode: function (m) {
      if ($('#dialog').hidden || !$('#codebox')) handlers.ssoWait({ provider: m.provider || '' });
      $('#codebox').hidden = false;
      // -1 : le serveur n'a pas donné le nombre d'essais restants.
      $('#codemsg').textContent = m.error === 'code' ? (m.triesLeft >= 0 ? t('code_wrong', { n: m.triesLeft }) : t('l_err_code'))
        : m.error ? t('code_' + m.error) : '';
      if (!m.error) $('#code').focus();
    },
    installInfo: function (m) {
      $('#install').classList.add('open');
      $('#indir').value = m.dir || '';
      var info = [];
      if (m.freeGo != null) info.push(t('in_free', { drive: m.drive, n: m.freeGo }));
      if (m.needGo != null) info.push(t('in_need', { n: m.needGo }));
      if (m.extraGo != null) info.push(t('in_extra', { n: m.extraGo }));
      if (m.basicGo != null) info.push(t('in_basic', { n: m.basicGo }));
      if (m.suggest) info.push(t('in_suggest'));
      $('#ininfo').textContent = info.join(' · ');
      $('#inhd').parentNode.hidden = m.extraGo == null;
      $('#inbasique').parentNode.hidden = m.basicGo == null;
      if (m.suggest && !$('#inhd').dataset.touched) $('#inhd').checked = true;
      $('#inwarn').textContent = m.error ? t(m.error) : m.protected ? t('in_protected_warn') : '';
      $('#ingo').disabled = !!m.error || m.needGo == null;
      $('#inretry').hidden = !m.error;
    },
    installError: function (m) { $('#inwarn').textContent = t(m.key, m.vars); $('#install').classList.add('open'); },
    hdAsk: function (m) {
      var hd = m.hd || {};
      ask('<h2>' + esc(t('hd_title')) + '</h2><p>' + esc(t('hd_text', { client: hd.clientGo, extra: hd.extraGo }))
        + (hd.basicGo != null ? ' ' + esc(t('hd_basic', { basic: hd.basicGo })) : '') + '</p>'
        + ['basique', 'std', 'hd'].filter(function (k) { return k !== 'basique' || hd.basicGo != null; }).map(function (k) {
          return '<button data-kind="' + k + '"' + (k === 'hd' && hd.suggest ? ' class="big"' : '') + '>' + esc(t('kind_' + k)) + '</button>';
        }).join(''), function (box) {
        all('#dialog [data-kind]').forEach(function (b) {
          b.onclick = function () { closeDialog(); post({ cmd: 'set', key: 'clientKind', value: b.getAttribute('data-kind') }); };
        });
      });
    },
    hdProgress: function (m) {
      var h = $('#hdprogress');
      h.hidden = !!(m.done || m.error);
      if (m.p != null) h.querySelector('i').style.width = m.p + '%';
      h.querySelector('small').textContent = (m.detail || '');
    },
    oldClient: function (m) {
      ask('<h2>' + esc(t('old_title')) + '</h2><p>' + esc(t('old_text', { dir: m.dir, size: m.sizeGo })) + '</p><button id="olddel">'
        + esc(t('old_delete')) + '</button><button id="oldkeep">' + esc(t('old_keep')) + '</button>', function (box) {
        box.querySelector('#olddel').onclick = function () { closeDialog(); post({ cmd: 'oldClientDelete', dir: m.dir }); };
        box.querySelector('#oldkeep').onclick = function () { closeDialog(); post({ cmd: 'oldClientKeep' }); };
      });
    },
    oldClientDone: function (m) { toast(m.ok ? 'old_done' : m.refused ? 'old_refused' : 'old_fail'); }
  };

  if (window.chrome && window.chrome.webview) {
    window.chrome.webview.addEventListener('message', function (e) {
      var m = e.data;
      if (m && handlers[m.type]) handlers[m.type](m);
    });
  }

  // ---------------------------------------------------------- commandes
  document.addEventListener('click', function (e) {
    var el = e.target.closest('button, a, [data-tab]');
    if (!el) return;
    var d = el.dataset;
    if (el.tagName === 'A') e.preventDefault();
    if (d.cmd) post({ cmd: d.cmd });
    else if (d.tab) tab(d.tab);
    else if (d.open) post({ cmd: 'open', key: d.open });
    else if (d.url) post({ cmd: 'open', url: d.url });
    else if (d.sso) post({ cmd: 'sso', provider: d.sso, remember: $('#login [name=remember]').checked });
    else if (d.link) { linking = d.link; post({ cmd: 'link', provider: d.link }); }
    else if (d.unlink) post({ cmd: 'unlink', provider: d.unlink });
    else if (d['switch']) post({ cmd: 'switchAccount', name: d['switch'] });
    else if (d.forget) post({ cmd: 'forget', name: d.forget });
    else if (el.id === 'play') post({ cmd: 'play' });
    else if (el.id === 'logoutall') post({ cmd: 'logout', everywhere: true });
    else if (el.id === 'inpick') post({ cmd: 'pickFolder', dir: $('#indir').value });
    else if (el.id === 'inretry') post({ cmd: 'installRetry', dir: $('#indir').value });
    else if (el.id === 'ingo') post({ cmd: 'install', dir: $('#indir').value, hd: $('#inhd').checked, shortcut: $('#inshortcut').checked, basique: $('#inbasique').checked });
  });

  document.addEventListener('change', function (e) {
    var el = e.target;
    if (el.id === 'lang' || el.id === 'inlang') { post({ cmd: 'lang', code: el.value }); return; }
    // Pack HD et client basique s'excluent : Bridge garderait le HD sans rien dire.
    if (el.id === 'inhd' || el.id === 'inbasique') {
      $('#inhd').dataset.touched = '1';
      if (el.checked) $(el.id === 'inhd' ? '#inbasique' : '#inhd').checked = false;
    }
    var key = el.getAttribute('data-set');
    if (!key) return;
    var value = el.type === 'checkbox' ? el.checked : el.type === 'number' ? parseInt(el.value, 10) : el.value;
    post({ cmd: 'set', key: key, value: value });
  });

  $('#login').addEventListener('submit', function (e) {
    e.preventDefault();
    var f = e.target;
    $('#loginmsg').textContent = '';
    post({ cmd: 'login', id: f.elements.namedItem('id').value, pw: f.elements.namedItem('pw').value, remember: f.elements.namedItem('remember').checked });
  });

  $('#drag').addEventListener('mousedown', function (e) { if (e.button === 0 && e.target.tagName !== 'BUTTON') post({ cmd: 'drag' }); });

  translate();
  post({ cmd: 'ready' });
})();
