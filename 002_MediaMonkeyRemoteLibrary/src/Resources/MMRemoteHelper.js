window.mmrHelper=null;
// Helper injected into the player's main window: the server calls the functions of window.mmrHelper through
// Runtime.evaluate (awaitPromise, returnByValue). It uses only the player's scripting API (app.*).
(function () {
    'use strict';
    var SONG = 0, PLAYLIST = 2; // DataType values
    var THUMB_SIZE = 600;       // the largest art size the server sends

    function plural(n, word) { return n + ' ' + word + (n === 1 ? '' : 's'); }

    // Milliseconds as m:ss, or h:mm:ss from an hour on.
    function time(ms) {
        var s = Math.floor((ms || 0) / 1000), h = Math.floor(s / 3600), m = Math.floor(s / 60) % 60;
        function two(v) { return (v < 10 ? '0' : '') + v; }
        return h > 0 ? h + ':' + two(m) + ':' + two(s % 60) : Math.floor(s / 60) + ':' + two(s % 60);
    }

    function items(list) {
        var res = [];
        for (var i = 0; i < list.count; i++) res.push(list.getValue(i));
        return res;
    }

    async function loaded(list) {
        await list.whenLoaded();
        return list;
    }

    function thumb(track) {
        return new Promise(function (resolve) {
            track.getThumbAsync(THUMB_SIZE, THUMB_SIZE, function (path) { resolve(path || ''); });
        });
    }

    async function songNode(t, index) {
        return {
            Title: t.title, ID: String(t.id), DataType: SONG, Artist: t.artist, Album: t.album, AlbumArtist: t.albumArtist,
            Length: time(t.songLength), NumericLength: Math.round(t.songLength || 0), Rating: t.rating, Index: index,
            AlbumId: String(t.idalbum), ArtPath: await thumb(t)
        };
    }

    function songNodes(tracks, firstIndex) {
        return Promise.all(tracks.map(function (t, i) { return songNode(t, firstIndex + i); }));
    }

    function getTrack(id) { return app.getObject('track', { id: Number(id) }); }

    function playlistById(id) {
        return Number(id) === 0 ? Promise.resolve(app.playlists.root) : app.playlists.getByIDAsync(Number(id));
    }

    // A tracklist holding the songs of the given ids, in that order (an empty list for no ids).
    async function tracksByIds(ids) {
        ids = ids.map(Number).filter(function (n) { return n === Math.floor(n); });
        var list = await loaded(app.db.getTracklist('SELECT * FROM Songs WHERE ID IN (' + ids.join(',') + ')', -1)), byId = {};
        items(list).forEach(function (t) { byId[t.id] = t; });
        list.clear();
        for (var i = 0, used = {}; i < ids.length; i++) {
            if (byId[ids[i]]) list.add(used[ids[i]] ? await getTrack(ids[i]) : byId[ids[i]]); // a repeat gets its own entry
            used[ids[i]] = true;
        }
        return list;
    }

    // One tracklist from song queries; '[PLAYLIST]:<id>' stands for that playlist's tracks.
    async function tracksFromQueries(queries) {
        var res = await tracksByIds([]);
        for (var i = 0; i < queries.length; i++) {
            var m = /^\[PLAYLIST\]:(-?\d+)$/.exec(String(queries[i]).trim()), list = null;
            if (m) {
                var pl = await playlistById(m[1]);
                if (pl) list = pl.getTracklist();
            } else {
                list = app.db.getTracklist(queries[i], -1);
            }
            if (list) items(await loaded(list)).forEach(function (t) { res.add(t); });
        }
        return res;
    }

    // position: 'now' replaces the list and plays, 'next' queues after the current track, 'last' appends.
    async function addToNowPlaying(position, list, shuffled) {
        var n = list.count;
        if (n === 0) return 'Nothing to play.';
        await app.player.addTracksAsync(list, {
            withClear: position === 'now', afterCurrent: position === 'next', startPlayback: position === 'now', shuffle: !!shuffled
        });
        if (position === 'now') return 'Playing ' + plural(n, 'track') + '.';
        return (position === 'next' ? 'Queued ' + plural(n, 'track') + ' to play next.' : 'Added ' + plural(n, 'track') + ' to the end.');
    }

    async function addToPlaylist(pl, list) {
        await pl.addTracksAsync(list);
        return 'Added ' + plural(list.count, 'track') + " to playlist '" + pl.name + "'.";
    }

    async function newPlaylist(name, list) {
        var pl = app.playlists.root.newPlaylist();
        pl.name = name || 'New playlist';
        await pl.commitAsync();
        return addToPlaylist(pl, list);
    }

    function nowPlaying() { return loaded(app.player.getSongList()); }

    function inRange(list, i) { return i >= 0 && i < list.count; }

    function playerStatus() {
        var p = app.player;
        return {
            IsPlaying: !!p.isPlaying, IsPaused: !!p.paused, IsRepeatingPlaylist: !!p.repeatPlaylist, IsRepeatingOne: !!p.repeatOne,
            IsShuffling: !!p.shufflePlaylist, Volume: p.volume, Panning: p.panning, IsMuted: !!p.mute, IsAutoDj: !!p.autoDJ.enabled,
            StopAfterCurrent: !!p.stopAfterCurrentTrack, TrackLengthMs: Math.round(p.trackLengthMS || 0),
            TrackPositionMs: Math.round(p.trackPositionMS || 0)
        };
    }

    // Kept on window so that a second injection can still remove the listeners of the first.
    window.mmrListeners = window.mmrListeners || [];

    function listen(obj, eventName, fn) {
        app.listen(obj, eventName, fn);
        window.mmrListeners.push([obj, eventName, fn]);
    }

    function unsetListeners() {
        window.mmrListeners.forEach(function (l) { app.unlisten(l[0], l[1], l[2]); });
        window.mmrListeners = [];
    }

    async function rows(sql, max) {
        var q = await app.db.getQueryResultAsync(sql), res = [];
        while (!q.eof && !(res.length >= max)) {
            var row = [];
            for (var i = 0; i < q.fields.count; i++) row.push(q.fields.getValue(i));
            res.push(row);
            q.next();
        }
        return res;
    }

    function toObject(row, fields) {
        var o = {};
        fields.forEach(function (f, i) { o[f] = row[i]; });
        return o;
    }

    window.mmrHelper = {
        version: '5.0.0',

        setListeners: function () {
            unsetListeners();
            listen(app.player, 'playbackState', function (state) {
                console.debug(JSON.stringify({ TargetName: 'player', EventName: String(state), Data: playerStatus() }));
            });
            listen(app.player.getSongList(), 'change', function () {
                console.debug(JSON.stringify({ TargetName: 'songlist', EventName: 'change' }));
            });
        },
        unsetListeners: unsetListeners,

        player: {
            getStatus: function () { return JSON.stringify(playerStatus()); }
        },

        currentlyPlaying: {
            getStatus: async function () {
                var list = await nowPlaying(), current = app.player.getCurrentTrack(), hash = list.count;
                items(list).forEach(function (t) { hash = (hash * 31 + Number(t.id)) >>> 0; });
                return { currentId: current ? current.id : -1, currentIndex: app.player.playlistPos, hash: hash, listCount: list.count };
            },
            getIdsFromIndices: function (indices) {
                var list = app.player.getSongList();
                return indices.filter(function (i) { return inRange(list, i); }).map(function (i) { return String(list.getValue(i).id); });
            },
            removeAtAsync: async function (index, songId) {
                var list = await nowPlaying();
                if (!inRange(list, index) || (songId !== '' && String(list.getValue(index).id) !== String(songId))) return false;
                list.delete(index);
                return true;
            },
            duplicateToAsync: async function (songId, index) {
                var list = await nowPlaying(), t = await getTrack(songId);
                if (t) list.insert(Math.max(0, Math.min(index, list.count)), t);
            },
            moveToAsync: async function (from, to) {
                var list = await nowPlaying();
                if (!inRange(list, from)) return;
                var t = list.getValue(from);
                list.delete(from);
                list.insert(Math.max(0, Math.min(to, list.count)), t);
            },
            removeMultipleAsync: async function (indices) {
                var list = await nowPlaying(), done = 0;
                indices.slice().sort(function (a, b) { return b - a; }).forEach(function (i, k, all) {
                    if (inRange(list, i) && all[k - 1] !== i) { list.delete(i); done++; }
                });
                return 'Removed ' + plural(done, 'track') + '.';
            },
            randomize: async function () {
                var list = await nowPlaying(), tracks = items(list), cur = app.player.playlistPos;
                var order = tracks.map(function (t, i) { return i; });
                for (var i = order.length - 1; i > 0; i--) {
                    var j = Math.floor(Math.random() * (i + 1)), x = order[i];
                    order[i] = order[j];
                    order[j] = x;
                }
                list.clear();
                order.forEach(function (i) { list.add(tracks[i]); });
                if (cur >= 0 && cur < tracks.length) await app.player.setPlaylistPosAsync(order.indexOf(cur));
                return 'Shuffled ' + plural(tracks.length, 'track') + '.';
            },
            saveAsAsync: async function (name) {
                return newPlaylist(name, await nowPlaying());
            },
            getDetailsBetweenAsync: async function (min, max) {
                var list = await nowPlaying(), from = Math.max(0, min);
                return songNodes(items(list).slice(from, Math.max(from, max + 1)), from);
            },
            getDetailsForIndicesAsync: async function (indices) {
                var list = await nowPlaying();
                return Promise.all(indices.filter(function (i) { return inRange(list, i); })
                    .map(function (i) { return songNode(list.getValue(i), i); }));
            },
            playIndexAsync: async function (index, cmd) {
                var list = await nowPlaying();
                if (!inRange(list, index)) return 'Nothing to play.';
                var t = list.getValue(index);
                if (/(Next|Last)$/.test(cmd)) {
                    var copy = await getTrack(t.id); // a list entry of its own, not a second reference to the same one
                    if (/Next$/.test(cmd)) {
                        list.insert(Math.min(app.player.playlistPos + 1, list.count), copy);
                        return "Queued '" + t.title + "' to play next.";
                    }
                    list.add(copy);
                    return "Added '" + t.title + "' to the end.";
                }
                await app.player.setPlaylistPosAsync(index);
                await app.player.playAsync();
                return "Playing '" + t.title + "'.";
            },
            playSongsByIdAsync: async function (ids, shuffled) {
                return addToNowPlaying('now', await tracksByIds(ids), shuffled);
            },
            playSongsNextByIdAsync: async function (ids, shuffled) {
                return addToNowPlaying('next', await tracksByIds(ids), shuffled);
            },
            playSongsLastByIdAsync: async function (ids, shuffled) {
                return addToNowPlaying('last', await tracksByIds(ids), shuffled);
            },
            playSongsFromQueryAsync: async function (position, sql, shuffled) {
                return addToNowPlaying(position, await tracksFromQueries([sql]), shuffled);
            },
            playSongsFromQueriesAsync: async function (position, queries, shuffled) {
                return addToNowPlaying(position, await tracksFromQueries(queries), shuffled);
            }
        },

        db: {
            queryAsync: function (sql) { return rows(sql); },
            firstAsync: async function (sql) { return (await rows(sql, 1))[0] || null; },
            queryObjectsAsync: async function (sql, fields) {
                return (await rows(sql)).map(function (r) { return toObject(r, fields); });
            },
            firstObjectAsync: async function (sql, fields) {
                var r = (await rows(sql, 1))[0];
                return r ? toObject(r, fields) : null;
            },
            countAsync: async function (sql) {
                var r = (await rows(sql, 1))[0];
                return r ? Number(r[0]) || 0 : 0;
            }
        },

        library: {
            querySongsAsync: async function (sql) {
                return songNodes(items(await loaded(app.db.getTracklist(sql, -1))), 0);
            },
            getLibraryNodesBySongIdsAsync: async function (ids) {
                return songNodes(items(await tracksByIds(ids)), 0);
            },
            getFullTrackDetailsAsync: async function (id) {
                var t = await getTrack(id);
                return t ? JSON.parse(t.asJSON) : null;
            },
            setRatingAsync: async function (id, rating) {
                var t = await getTrack(id);
                if (!t) return false;
                t.rating = rating;
                await t.commitAsync();
                return true;
            },
            getLyricsAsync: async function (id) {
                var t = await getTrack(id);
                return t ? (await t.getLyricsAsync()) || '' : '';
            }
        },

        playlists: {
            // Child playlists first, then the playlist's own tracks; a limit below 1 means no limit.
            getContentsByParentIdAsync: async function (id, withCounts, offset, limit) {
                var pl = await playlistById(id);
                if (!pl) return [];
                var kids = items(await loaded(pl.getChildren())), end = limit > 0 ? offset + limit : 1e9, nodes = [];
                var pageKids = kids.slice(offset, end);
                for (var i = 0; i < pageKids.length; i++) {
                    var node = { Title: pageKids[i].name, ID: String(pageKids[i].id), DataType: PLAYLIST, Index: offset + i };
                    if (withCounts) node.Album = 'Tracks: ' + (await loaded(pageKids[i].getTracklist())).count;
                    nodes.push(node);
                }
                var from = Math.max(0, offset - kids.length);
                var tracks = items(await loaded(pl.getTracklist())).slice(from, Math.max(from, end - kids.length));
                return nodes.concat(await songNodes(tracks, kids.length + from));
            },
            getContentCountByParentIdAsync: async function (id) {
                var pl = await playlistById(id);
                return pl ? (await loaded(pl.getChildren())).count + (await loaded(pl.getTracklist())).count : 0;
            },
            addToNewByTrackIdsAsync: async function (name, ids) {
                return newPlaylist(name, await tracksByIds(ids));
            },
            addToExistingByQueriesAsync: async function (playlistId, queries) {
                var pl = await playlistById(playlistId);
                if (!pl) return 'Playlist not found.';
                return addToPlaylist(pl, await tracksFromQueries(queries));
            }
        }
    };
    app.mmrInjectStatus = 3;
})();
