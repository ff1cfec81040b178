// Stand-in for Lethal Company's terminal (Terminal, TerminalNode, TerminalKeyword, CompatibleNoun, TerminalNodesList): written for this mod's stand-in host, not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
    public int itemCost;
    public int shipUnlockableID = -1;
    public bool buyUnlockable;
    public CompatibleNoun[] terminalOptions;

    public static TerminalNode Make(string text)
    {
        TerminalNode node = CreateInstance<TerminalNode>();
        node.displayText = text;
        node.clearPreviousText = true;
        return node;
    }
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public TerminalKeyword defaultVerb;
    public CompatibleNoun[] compatibleNouns;
}

[Serializable]
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;

    public CompatibleNoun(TerminalKeyword noun, TerminalNode result)
    {
        this.noun = noun;
        this.result = result;
    }
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class Terminal : MonoBehaviour
{
    public TMP_InputField screenText;
    public int textAdded;
    public string currentText = "";
    public TerminalNodesList terminalNodes;
    public int groupCredits = 1000;
    public TerminalNode currentNode;
    private bool modifyingText;

    // The store's own words; LethalLib adds its unlockables' nouns to them as the level wakes.
    public void Awake()
    {
        if (screenText == null) screenText = GetComponent<TMP_InputField>();
        terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        terminalNodes.allKeywords = new[] { Word("buy", true), Word("info", true), Word("confirm", false), Word("deny", false) };
        LethalLib.Modules.Unlockables.AddToLevel(StartOfRound.Instance, this);
    }

    static TerminalKeyword Word(string word, bool verb)
    {
        TerminalKeyword k = ScriptableObject.CreateInstance<TerminalKeyword>();
        k.word = k.name = word;
        k.isVerb = verb;
        k.compatibleNouns = new CompatibleNoun[0];
        return k;
    }

    public TerminalKeyword Keyword(string word) => terminalNodes.allKeywords.FirstOrDefault(k => k != null && k.word == word);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        currentText = screenText.text;
        textAdded = 0;
    }

    // The player types a line and presses enter.
    public void TypeLine(string line)
    {
        modifyingText = true;
        screenText.text = currentText + "\n\n>" + line;
        modifyingText = false;
        textAdded = line.Length;
        LoadNewNode(ParsePlayerSentence());
    }

    // Whole words of what was typed: an option of the node on screen, a verb with one of its
    // nouns, or a noun alone through its default verb.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string typed = screenText.text.Substring(screenText.text.Length - textAdded).ToLowerInvariant();
        string[] words = typed.Split(new[] { ' ', '\t', '.', ',', '!', '?' }, StringSplitOptions.RemoveEmptyEntries);
        if (currentNode != null && currentNode.terminalOptions != null)
        {
            foreach (string w in words)
            {
                CompatibleNoun option = currentNode.terminalOptions.FirstOrDefault(o => o.noun != null && o.noun.word == w);
                if (option != null) return option.result;
            }
        }
        for (int i = 0; i < words.Length; i++)
        {
            TerminalKeyword k = Keyword(words[i]);
            if (k == null) continue;
            if (k.isVerb)
            {
                for (int j = i + 1; j < words.Length; j++)
                {
                    CompatibleNoun match = k.compatibleNouns?.FirstOrDefault(c => c.noun != null && c.noun.word == words[j]);
                    if (match != null) return match.result;
                }
                return TerminalNode.Make("[There was no object supplied with the verb \"" + k.word + "\".]");
            }
            CompatibleNoun alone = k.defaultVerb?.compatibleNouns?.FirstOrDefault(c => c.noun == k);
            if (alone != null) return alone.result;
        }
        return TerminalNode.Make("[The word \"" + typed.Trim() + "\" is not a command.]");
    }

    // Shows the node: its text with its cost and the balance filled in; a confirmed purchase is
    // bought first when the credits cover it.
    public void LoadNewNode(TerminalNode node)
    {
        if (node.buyUnlockable)
        {
            UnlockableItem u = StartOfRound.Instance.unlockablesList.unlockables[node.shipUnlockableID];
            if (u.hasBeenUnlockedByPlayer || u.alreadyUnlocked)
            {
                node = TerminalNode.Make("You already have the " + u.unlockableName + ".");
            }
            else if (groupCredits < node.itemCost)
            {
                int cost = node.itemCost;
                node = TerminalNode.Make("You could not afford these items!\nYour balance is [playerCredits]. Total cost of these items is [totalCost].");
                node.itemCost = cost;
            }
            else
            {
                groupCredits -= node.itemCost;
                StartOfRound.Instance.BuyShipUnlockableServerRpc(node.shipUnlockableID, groupCredits);
            }
        }
        currentNode = node;
        string text = node.displayText.Replace("[totalCost]", "$" + node.itemCost).Replace("[playerCredits]", "$" + groupCredits).TrimEnd();
        modifyingText = true;
        screenText.text = node.clearPreviousText ? text : screenText.text + "\n" + text;
        modifyingText = false;
        currentText = screenText.text;
        textAdded = 0;
        foreach (string line in text.Split('\n'))
        {
            Console.WriteLine("[Terminal] " + line);
        }
    }
}
